/*
 * Parses a packed little-endian glyph table into per-glyph arrays of textured pieces, then turns a
 * glyph into one textured-quad menu packet per piece. The constructor checks the byte layout up
 * front, so later lookups only check the glyph id. Emit scales pieces, EmitMirrored can also
 * reflect them about the anchor, and EmitRotated passes corners through a scaled Z rotation. Each
 * emitter hands packets to the caller's delegate in piece order and returns how many it added.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Bramezo.Battling;

namespace Bramezo.Menu;

public sealed class GlyphTable
{
    /// <summary>
    /// One array per glyph, indexed by glyph id.
    /// </summary>
    private readonly GlyphPiece[][] _glyphs;

    public int Count => _glyphs.Length;

    public GlyphTable(byte[] table)
    {
        // Layout: a uint32 glyph count, then one uint16 offset per glyph; the first offset must
        // point just past that table, e.g. 3 glyphs give a 10-byte header and first offset 10.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(table);
        if (count is < 1 or > 1024 || table.Length < 4 + 2 * count ||
            BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(4)) != 4 + 2 * count)
            throw new InvalidDataException("Invalid glyph table.");
        _glyphs = new GlyphPiece[(int)count][];
        for (int glyph = 0; glyph < count; glyph++)
        {
            // Each offset must lie past the offset table and leave room for the 4-byte glyph
            // header.
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(4 + glyph * 2));
            if (offset < 4 + 2 * count || offset + 4 > table.Length)
                throw new InvalidDataException($"Glyph {glyph} offset {offset:#x} is invalid.");
            // The glyph header is an int16 piece count plus two unread bytes, and 28-byte piece
            // records follow it.
            int pieces = BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(offset));
            if (pieces is < 0 or > 1024 || offset + 4 + 28 * pieces > table.Length)
                throw new InvalidDataException($"Glyph {glyph} is truncated.");
            var drawn = new GlyphPiece[pieces];
            for (int piece = 0; piece < pieces; piece++)
            {
                // Fields sit at fixed offsets in the record; bytes 14-15 are skipped, and bytes 26
                // and 27 are flip flags.
                int item = offset + 4 + 28 * piece;
                drawn[piece] = new(
                    U: Short(0), V: Short(2), Width: Short(4), Height: Short(6), X: Short(8), Y: Short(10),
                    PageX: Ushort(12), PageY: Ushort(16), ClutX: Ushort(18), ClutY: Ushort(20),
                    Depth: Ushort(22), Flags: Ushort(24),
                    FlipX: table[item + 26] != 0, FlipY: table[item + 27] != 0);
                short Short(int at) => BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(item + at));
                int Ushort(int at) => BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(item + at));
            }
            _glyphs[glyph] = drawn;
        }
    }

    /// <summary>
    /// The unsigned cast folds negative ids into the single upper-bound test.
    /// </summary>
    public ReadOnlySpan<GlyphPiece> this[int id] =>
        (uint)id < (uint)_glyphs.Length && _glyphs[id] is { } glyph
            ? glyph
            : throw new InvalidDataException($"Glyph {id:#x} is not in the table.");

    /// <summary>
    /// Reads only the first piece, so an empty glyph throws on pieces[0]. X is PageX with its low
    /// six bits cleared plus U shifted down, e.g. Depth 0, PageX 0x145 and U 0x40 give 0x140 + 4 =
    /// 0x144; other depths shift U by 2.
    /// </summary>
    public (int Pieces, int Depth, int ClutX, int ClutY, int PageX, int PageY) Source(int glyph)
    {
        var pieces = this[glyph];
        GlyphPiece first = pieces[0];
        return (pieces.Length, first.Depth, first.ClutX, first.ClutY,
            (short)(first.PageX & 0xFFC0) + (first.Depth == 0 ? (short)first.U >> 4 : (short)first.U >> 2),
            (short)(first.PageY & 0xFF00) + (short)first.V);
    }

    /// <summary>
    /// Saturates to the int16 range, e.g. 40000 becomes 32767.
    /// </summary>
    internal static int Short(long value) => (int)Math.Clamp(value, short.MinValue, short.MaxValue);

    public int EmitRotated(Action<MenuPacket> add, int glyph, int x, int y, int scaleX, int scaleY, int angle)
    {
        // Identity with 4096 as 1.0, then per-axis scale, then Z rotation.
        var m = new BattlingMatrix { M00 = 4096, M11 = 4096, M22 = 4096 };
        BattlingMath.ScaleMatrixRows(ref m, scaleX, scaleY, 4096);
        BattlingMath.RotMatrixZ(angle, ref m);
        var pieces = this[glyph];
        foreach (GlyphPiece piece in pieces)
        {
            // A flipped piece swaps its edges so the texture is laid reversed across the quad.
            int left = piece.FlipX ? piece.X + piece.Width : piece.X;
            int right = piece.FlipX ? piece.X : piece.X + piece.Width;
            int top = piece.FlipY ? piece.Y + piece.Height : piece.Y;
            int bottom = piece.FlipY ? piece.Y : piece.Y + piece.Height;
            var v0 = Transform(left, top);
            var v1 = Transform(right, top);
            var v2 = Transform(right, bottom);
            var v3 = Transform(left, bottom);
            int u = (short)piece.U, v = (short)piece.V;
            int w = (short)piece.Width, h = (short)piece.Height;
            // The mask keeps one 4096-step turn. At 3072 the texture start moves back one texel,
            // and at 0 it does so on each axis where the quad runs backwards; a start pushed below
            // zero is pinned to 0 and the extent shrinks by one.
            if ((angle & 0xFFF) == 1024 * 3) u--;
            if ((angle & 0xFFF) == 0)
            {
                if (v2.X < v0.X) { u--; if ((short)u < 0) { u = 0; w--; } }
                if (v2.Y < v0.Y) { v--; if ((short)v < 0) { v = 0; h--; } }
            }
            // Corners go top-left, top-right, bottom-left, bottom-right to match the UV order.
            add(MenuPacket.TexturedQuad([v0, v1, v3, v2],
                [(u, v), (u + w, v), (u, v + h), (u + w, v + h)],
                MenuPacket.Clut(piece.ClutX, piece.ClutY),
                MenuPacket.Page(piece.Depth, 0, piece.PageX, piece.PageY), 0, false, true));
        }
        return pieces.Length;

        (int X, int Y) Transform(int vx, int vy)
        {
            // The translation column is weighted by 4096 before the shift by 12; each result
            // saturates to int16, and the anchored point is clamped to -1024..1023.
            int tx = Short(((long)m.M00 * (short)vx + (long)m.M01 * (short)vy + m.M02 * 4096L) >> 12);
            int ty = Short(((long)m.M10 * (short)vx + (long)m.M11 * (short)vy + m.M12 * 4096L) >> 12);
            return (Math.Clamp(x + tx, -1024, 1023), Math.Clamp(y + ty, -1024, 1023));
        }
    }

    public int EmitMirrored(Action<MenuPacket> add, int glyph, int x, int y, int scale, bool mirrorX, bool mirrorY)
    {
        var pieces = this[glyph];
        foreach (GlyphPiece piece in pieces)
        {
            int ox = PsxMath.Scale12Long(piece.X, scale), oy = PsxMath.Scale12Long(piece.Y, scale);
            int width = PsxMath.Scale12Long(piece.Width, scale), height = PsxMath.Scale12Long(piece.Height, scale);
            // Negating offset and extent reflects the piece about (x, y): if scaling leaves X 4
            // and Width 8 unchanged, x 100 gives x0 96 and x1 88.
            if (mirrorX) { ox = -ox; width = -width; }
            if (mirrorY) { oy = -oy; height = -height; }
            short left = (short)(x + ox), top = (short)(y + oy);
            short x0 = piece.FlipX ? (short)(width + left) : left, x1 = piece.FlipX ? left : (short)(width + left);
            short y0 = piece.FlipY ? (short)(height + top) : top, y1 = piece.FlipY ? top : (short)(height + top);
            int u = (ushort)piece.U, v = (ushort)piece.V, w = (ushort)piece.Width, h = (ushort)piece.Height;
            // A quad drawn right-to-left or bottom-to-top moves its texture start back one texel;
            // the short casts above wrap instead of clamping.
            if (x1 < x0) { u--; if ((short)u < 0) { u = 0; w--; } }
            if (y1 < y0) { v--; if ((short)v < 0) { v = 0; h--; } }
            add(MenuPacket.TexturedQuad([(x0, y0), (x1, y0), (x0, y1), (x1, y1)],
                [(u, v), (u + w, v), (u, v + h), (u + w, v + h)],
                MenuPacket.Clut(piece.ClutX, piece.ClutY),
                MenuPacket.Page(piece.Depth, 0, piece.PageX, piece.PageY), 0, false, true));
        }
        return pieces.Length;
    }

    /// <summary>
    /// Works like EmitMirrored with no mirroring, but only the piece's own flip flags trigger the
    /// texel shift, and coordinates stay int without wrapping.
    /// </summary>
    public int Emit(Action<MenuPacket> add, int glyph, int x, int y, int scale = 4096)
    {
        var pieces = this[glyph];
        foreach (GlyphPiece piece in pieces)
        {
            int ox = PsxMath.Scale12Long(piece.X, scale), width = PsxMath.Scale12Long(piece.Width, scale);
            int oy = PsxMath.Scale12Long(piece.Y, scale), height = PsxMath.Scale12Long(piece.Height, scale);
            int left = x + ox, top = y + oy;
            int u = piece.U, v = piece.V, w = piece.Width, h = piece.Height;
            int x0, x1;
            if (!piece.FlipX) { x0 = left; x1 = width + left; }
            else { x0 = width + left; x1 = left; u--; if ((short)u < 0) { u = 0; w--; } }
            int y0, y1;
            if (!piece.FlipY) { y0 = top; y1 = height + top; }
            else { y0 = height + top; y1 = top; v--; if ((short)v < 0) { v = 0; h--; } }
            add(MenuPacket.TexturedQuad([(x0, y0), (x1, y0), (x0, y1), (x1, y1)],
                [(u, v), (u + w, v), (u, v + h), (u + w, v + h)],
                MenuPacket.Clut(piece.ClutX, piece.ClutY),
                MenuPacket.Page(piece.Depth, 0, piece.PageX, piece.PageY), 0, false, true));
        }
        return pieces.Length;
    }
}
