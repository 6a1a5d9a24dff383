using System.Buffers.Binary;
using Bramezo.Menu;

namespace Bramezo.Disc;

/// <summary>
/// Reads the interface's text tables and glyph tables. A text table is a resource container (a
/// 32-bit count, then one 32-bit offset per entry, 0 for an absent one) whose entries are font
/// codes up to a 0; a lead byte takes the next byte as its trail and a control its operands, so a
/// 0 among them does not end the text.
/// </summary>
public static class BattleInterfaceSource
{
    /// <summary>How many entries a text table holds, with at most <paramref name="maxCount"/>.</summary>
    public static int Entries(byte[] table, int maxCount) =>
        ResourceContainer.Offsets(table, 0, maxCount, ascending: false).Length;

    /// <summary>
    /// One entry's codes without its 0; null for an index past the table or an absent entry.
    /// </summary>
    public static byte[]? Entry(byte[] table, int index, int lead = BramezoText.WideLead)
    {
        if (table.Length < 4)
            throw new InvalidDataException("Text table has no count.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(table);
        // The unsigned compare also sends negative indexes to null.
        if ((uint)index >= (uint)count)
            return null;
        if (4L + 4L * index + 4 > table.Length)
            throw new InvalidDataException($"Text entry {index} has its offset outside the {table.Length}-byte table.");
        int offset = BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(4 + 4 * index));
        if (offset == 0)
            return null;
        if (offset < 0 || offset > table.Length)
            throw new InvalidDataException($"Text entry {index} starts at 0x{offset:x}, outside the {table.Length}-byte table.");
        int end = offset;
        while (end < table.Length && table[end] != 0)
            end += ControlLength(table, end, lead);
        // A lead byte in the table's last byte has no trail to take.
        return table[offset..Math.Min(end, table.Length)];
    }

    /// <summary>
    /// The bytes one code takes: a lead byte and its trail, a control (0f) with its sub-code and
    /// value (the item-name control 0f 04 has no value), or one byte.
    /// </summary>
    internal static int ControlLength(ReadOnlySpan<byte> text, int at, int lead) =>
        text[at] >= lead ? 2
        : text[at] == 0x0F ? at + 1 < text.Length && text[at + 1] == 0x04 ? 2 : 3
        : 1;

    /// <summary>
    /// A glyph table's quads over its pictures: the pictures (a container of TIMs) go into VRAM,
    /// and every textured piece reads its texels there. Texture ids are the prefix, then the
    /// page and CLUT words in hex and U and V in decimal, joined by '-'; pieces sharing an id
    /// share one texture, sized by the first.
    /// </summary>
    public static (Dictionary<string, RgbaImage> Textures, InterfaceQuad[][] Glyphs) Glyphs(byte[] table, byte[] pictures, string prefix)
    {
        var glyphs = new GlyphTable(table);
        var vram = new PsxVram();
        ModelTextures.Upload(vram, pictures, false);
        var textures = new Dictionary<string, RgbaImage>(StringComparer.Ordinal);
        var quads = new InterfaceQuad[glyphs.Count][];
        for (int id = 0; id < glyphs.Count; id++)
        {
            var pieces = glyphs[id];
            var drawn = new InterfaceQuad[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                GlyphPiece piece = pieces[i];
                string? texture = null;
                // A piece with no area has no texels to read.
                if (piece.Width > 0 && piece.Height > 0)
                {
                    int page = MenuPacket.Page(piece.Depth, 0, piece.PageX, piece.PageY);
                    int clut = MenuPacket.Clut(piece.ClutX, piece.ClutY);
                    int u = piece.U & 0xFF, v = piece.V & 0xFF;
                    texture = $"{prefix}{page:x}-{clut:x}-{u}-{v}";
                    if (!textures.ContainsKey(texture))
                        textures[texture] = vram.DecodePage(page, clut, u, v, piece.Width, piece.Height, true);
                }
                drawn[i] = new InterfaceQuad(texture!, piece.X, piece.Y, piece.Width, piece.Height, piece.FlipX, piece.FlipY);
            }
            quads[id] = drawn;
        }
        return (textures, quads);
    }
}
