using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Bramezo.Field;

namespace Bramezo.Battle;

// The sprite record piece area (overlays 1 and 2 foot 0x8006edc8) and its
// world-space projection to the screen packet (overlay 3 foot 0x800fce54).
// Each 24-byte piece is three corners plus a fourth drawn as v1 + v2 - v0.
// The per-effect shared header runs at task+0x2c:
// +0 kind, +4 position, +8 delta, +12 orientation, +16 sprite rate word (low
// bits added to every piece width), +20 speed word (frame rate, move-to-rest
// kind, flip flags), +24 shared drawn-part count, +32 scale ramp, +40 fade
// ramp, +44 button size multiplier and shadow extent, +49 shadow colour rate.
public static class SpritePieces
{
    /// <summary>
    /// Written as the colour word of every shadow packet in place of the part's own word at +16.
    /// </summary>
    public const uint ShadowColour = 0x2C000000u;

    // The sprite body transform: the 32-unit piece grid in world space. Shared
    // by the flat and the characteristic-point drawing.
    public static GteMatrix Place(BattleEffectTask task, in GteMatrix rotation, in GteMatrix view)
    {
        // Bits 8..12 of the word at 0x40 give the left shift that turns grid units into world
        // units. For example, exponent 2 turns a byte of 3 into 12.
        int exponent = (int)task.U32(0x40) >> 8 & 0x1F;
        // The two signed offset bytes at 0x3D and 0x3C move the piece grid; both use the same
        // shift as the piece corners.
        int right = (sbyte)task.Object[0x3D] << exponent;
        int forward = (sbyte)task.Object[0x3C] << exponent;
        // Bit 2 of the speed word mirrors the forward offset only; the right offset keeps its
        // sign.
        if ((task.SpeedWord & 0x4) != 0)
        {
            forward = -forward;
        }

        int size = task.S16(0x2C);
        // RotTrans of the 32-unit piece grid (RotateSpritePart).
        var (tx, ty, tz) = PsxGte.RotTrans(view with { TX = 0, TY = 0, TZ = 0 }, task.S16(0x02), task.S16(0x06), task.S16(0x0A));
        GteMatrix sprite = rotation;
        sprite.TX = view.TX + tx + PsxMath.Scale12(forward, size);
        sprite.TY = view.TY + ty + PsxMath.Scale12(right, size);
        // Depth takes no offset: the sprite offsets move the grid only across the view's X and Y.
        sprite.TZ = view.TZ + tz;
        return sprite;
    }

    /// <summary>
    /// Bit `group` of byte 0x3D hides that group. The group is always 0..7 (cell &amp; 7), so the
    /// bit always falls inside the byte.
    /// </summary>
    private static bool Hidden(BattleEffectTask task, int group)
    {
        return (task.U8(0x3D) & (1 << group)) != 0;
    }

    // The 32-unit grid of one drawn part over the given sprite matrix,
    // projected and emitted in script order. The table from task+0x30 rotates
    // its group about the same grid; the leading word steps the matrix whose
    // orientation and position every later part rotates about. Group visibility
    // follows pieces 215..217 (CaptureActorTiling tail).
    public static void Project(BattleEffectTask task, in GteMatrix sprite, int h, int offsetX, int offsetY,
        List<SpritePiecePacket> into)
    {
        uint header = task.U32(0x40);
        uint flags = task.U32(0x3C);
        int exponent = (int)header >> 8 & 0x1F;
        // Bits 2..7 give at most 63 drawn parts. Parts must hold drawn * 24 bytes, or AsSpan
        // throws.
        int drawn = (int)header >> 2 & 0x3F;
        int right = (sbyte)task.Object[0x3D] << exponent;
        int forward = (sbyte)task.Object[0x3C] << exponent;
        if ((task.SpeedWord & 0x4) != 0)
        {
            forward = -forward;
        }

        bool flipU = (flags & 8) != 0;
        bool flipV = (flags & 16) != 0;
        int size = task.S16(0x2C);
        // -1 never equals a subgroup, so the first part always sets visibility and the matrix.
        int steppedSubgroup = -1;
        bool visible = false;
        GteMatrix active = sprite;
        for (int at = 0; at < drawn; at++)
        {
            Span<byte> part = task.Parts.AsSpan(at * 24, 24);
            uint cell = BinaryPrimitives.ReadUInt32LittleEndian(part[20..]);
            int subgroup = (int)cell & 7;
            // Visibility and the stepped matrix are worked out again only when the subgroup
            // changes from the previous part.
            if (subgroup != steppedSubgroup)
            {
                steppedSubgroup = subgroup;
                visible = !Hidden(task, subgroup);
                // Reset first, so that a subgroup with no table step never inherits the previous
                // group's stepped matrix.
                active = sprite;
                byte[]? table = task.SubgroupTable;
                // An entry steps the group only when its first halfword or its angle is nonzero.
                // Subgroup 7 reads bytes 56..63, so the table needs 64 bytes.
                if (table is not null
                    && (BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(subgroup * 8, 2)) != 0
                        || BinaryPrimitives.ReadInt16LittleEndian(table.AsSpan(subgroup * 8 + 6, 2)) != 0))
                {
                    Span<byte> record = table.AsSpan(subgroup * 8, 8);
                    int dz = (sbyte)record[1] << exponent;
                    int dx = (sbyte)record[0] << exponent;
                    // With flipU, both the x step and the angle are negated, so the group's step
                    // is mirrored along with its pieces.
                    if (flipU)
                    {
                        dx = -dx;
                    }

                    dz = PsxMath.Scale12(dz, size);
                    dx = PsxMath.Scale12(dx, size);
                    short angle = BinaryPrimitives.ReadInt16LittleEndian(record[6..]);
                    GteMatrix rotation = PsxGte.RotMatrix(
                        BinaryPrimitives.ReadInt16LittleEndian(record[2..]),
                        BinaryPrimitives.ReadInt16LittleEndian(record[4..]),
                        flipU ? (short)-angle : angle);
                    // The rotation composes on top of the sprite's, but the origin is the sprite's
                    // origin plus unrotated offsets.
                    GteMatrix stepped = PsxGte.MulMatrix(in sprite, in rotation);
                    stepped.TX = sprite.TX + dx;
                    stepped.TY = sprite.TY + dz;
                    stepped.TZ = sprite.TZ;
                    active = stepped;
                }
            }

            // Hidden parts still pass the subgroup check, so a hidden run is tested only once.
            if (!visible)
            {
                continue;
            }

            // Width is byte 6 plus the signed adjustment in byte 8, then shifted. For example, 16
            // + (-2) with exponent 1 gives 28.
            int spacing = (part[6] + (sbyte)part[8]) << exponent;
            int step = (part[7] + (sbyte)part[9]) << exponent;
            int left = BinaryPrimitives.ReadInt16LittleEndian(part) << exponent;
            int top = BinaryPrimitives.ReadInt16LittleEndian(part[2..]) << exponent;
            // Negating both the edge and the width mirrors the piece about the grid origin: span
            // 8..24 becomes -8..-24.
            if (flipU)
            {
                spacing = -spacing;
                left = -left;
            }

            if (flipV)
            {
                step = -step;
                top = -top;
            }

            int x1 = left, x2 = left + spacing;
            int z1 = top, z2 = top + step;
            // Cell bit 4 swaps the x corners and bit 5 swaps the z corners, so each piece can flip
            // on its own.
            if ((cell & 0x10) != 0)
            {
                (x1, x2) = (x2, x1);
            }

            if ((cell & 0x20) != 0)
            {
                (z1, z2) = (z2, z1);
            }

            // The unscaled offsets move every corner: forward along x, right along z.
            x1 -= forward;
            x2 -= forward;
            z1 -= right;
            z2 -= right;
            // Corners are a(x1,z1), b(x2,z1), c(x2,z2), d(x1,z2). The casts to short wrap
            // coordinates beyond 16 bits.
            GteProjection a = FieldProjection.Rtps(in active, ((short)x1, (short)z1, 0), h, offsetX, offsetY);
            GteProjection b = FieldProjection.Rtps(in active, ((short)x2, (short)z1, 0), h, offsetX, offsetY);
            GteProjection c = FieldProjection.Rtps(in active, ((short)x2, (short)z2, 0), h, offsetX, offsetY);
            GteProjection d = FieldProjection.Rtps(in active, ((short)x1, (short)z2, 0), h, offsetX, offsetY);
            int u = part[6];
            int v = part[4];
            int w = part[5];
            // The texture spans are inclusive: left 32 with width 16 covers texels 32..47.
            int u1 = u - 1;
            int v1 = part[7] - 1;
            // A mirrored quad (c left of a) starts one texel earlier. At 0 the start cannot move,
            // so the span shrinks instead: 0..14 rather than -1..14, with the same right texel.
            if (c.X < a.X)
            {
                v--;
                if (v < 0)
                {
                    v = 0;
                    u1 = u - 2;
                }
            }

            // Corners go in the order a, b, d, c: top row, then bottom row. The colour word and
            // the halfwords at +10 and +12 are copied as they are.
            into.Add(new SpritePiecePacket(
                (short)a.X, (short)a.Y, (short)b.X, (short)b.Y, (short)d.X, (short)d.Y, (short)c.X, (short)c.Y,
                (byte)v, (byte)w, (byte)(v + u1), (byte)w, (byte)v, (byte)(w + v1), (byte)(v + u1), (byte)(w + v1),
                BinaryPrimitives.ReadUInt32LittleEndian(part[16..]),
                BinaryPrimitives.ReadUInt16LittleEndian(part[10..]),
                BinaryPrimitives.ReadUInt16LittleEndian(part[12..]),
                subgroup));
        }
    }

    // The half emitted above or below the characteristic-point plane: each
    // piece is clipped against the plane and its texture window cut to the
    // part that lies above the floor. upper selects the upper half.
    public static void ProjectClipped(BattleEffectTask task, in GteMatrix sprite, int h, int offsetX, int offsetY,
        int lift, bool upper, List<SpritePiecePacket> into)
    {
        // No subgroup visibility, stepping or sprite offsets apply here; every part uses the given
        // matrix.
        uint header = task.U32(0x40);
        uint flags = task.U32(0x3C);
        int exponent = (int)header >> 8 & 0x1F;
        int drawn = (int)header >> 2 & 0x3F;
        // Lift is in grid units and takes the same shift as the corners.
        int liftShifted = lift << exponent;
        bool flipU = (flags & 8) != 0;
        bool flipV = (flags & 16) != 0;
        for (int at = 0; at < drawn; at++)
        {
            Span<byte> part = task.Parts.AsSpan(at * 24, 24);
            uint cell = BinaryPrimitives.ReadUInt32LittleEndian(part[20..]);
            int spacing = (part[6] + (sbyte)part[8]) << exponent;
            int step = (part[7] + (sbyte)part[9]) << exponent;
            int left = BinaryPrimitives.ReadInt16LittleEndian(part) << exponent;
            int top = BinaryPrimitives.ReadInt16LittleEndian(part[2..]) << exponent;
            if (flipU)
            {
                spacing = -spacing;
                left = -left;
            }

            if (flipV)
            {
                step = -step;
                top = -top;
            }

            int x1 = left, x2 = left + spacing;
            if ((cell & 0x10) != 0)
            {
                (x1, x2) = (x2, x1);
            }

            // The plane bounds are the lower and higher z of the piece whatever the sign of step:
            // top 10 with step -4 gives 6..10.
            int planeTop = step > 0 ? top : top + step;
            int planeBottom = step > 0 ? top + step : top;
            // Shift stays 0 when the lift lies outside the piece on the kept side, so the whole
            // piece is kept.
            int shift;
            if (upper)
            {
                // The upper half skips pieces lying wholly beyond the lift. For a piece 0..16 with
                // lift 10, shift is 6 and the piece keeps 0..10.
                if (liftShifted < planeTop)
                {
                    continue;
                }

                shift = liftShifted < planeBottom ? planeBottom - liftShifted : 0;
                step -= shift;
                if (step < 0)
                {
                    top -= shift;
                }
            }
            else
            {
                // The lower half skips pieces lying wholly short of the lift. For a piece 0..16
                // with lift 10, top moves to 10 and the piece keeps 10..16.
                if (planeBottom < liftShifted)
                {
                    continue;
                }

                shift = planeTop < liftShifted ? liftShifted - planeTop : 0;
                top += shift;
                step = step > 0 ? step - shift : step + shift;
            }

            int z1 = top, z2 = top + step;
            if ((cell & 0x20) != 0)
            {
                (z1, z2) = (z2, z1);
            }

            GteProjection a = FieldProjection.Rtps(in sprite, ((short)x1, (short)z1, 0), h, offsetX, offsetY);
            GteProjection b = FieldProjection.Rtps(in sprite, ((short)x2, (short)z1, 0), h, offsetX, offsetY);
            GteProjection c = FieldProjection.Rtps(in sprite, ((short)x2, (short)z2, 0), h, offsetX, offsetY);
            GteProjection d = FieldProjection.Rtps(in sprite, ((short)x1, (short)z2, 0), h, offsetX, offsetY);
            int v0 = part[4];
            int v2 = part[6];
            // The cut is the shift back in texels; with exponent 1, a shift of 6 trims 3 texels of
            // height.
            int cut = shift >> exponent;
            int w1, h1;
            if (upper)
            {
                w1 = part[5];
                h1 = part[7] - cut;
                if (step <= 0)
                {
                    w1 -= cut;
                }
            }
            else
            {
                h1 = part[7] - cut;
                w1 = step > 0 ? part[5] + cut : part[5] - cut;
            }

            int u1 = v2;
            if (c.X < a.X)
            {
                v0--;
                if (v0 < 0)
                {
                    v0 = 0;
                    u1 = v2 - 1;
                }
            }

            into.Add(new SpritePiecePacket(
                (short)a.X, (short)a.Y, (short)b.X, (short)b.Y, (short)d.X, (short)d.Y, (short)c.X, (short)c.Y,
                (byte)v0, (byte)w1, (byte)(v0 + u1), (byte)w1, (byte)v0, (byte)(w1 + h1), (byte)(v0 + u1), (byte)(w1 + h1),
                BinaryPrimitives.ReadUInt32LittleEndian(part[16..]),
                BinaryPrimitives.ReadUInt16LittleEndian(part[10..]),
                BinaryPrimitives.ReadUInt16LittleEndian(part[12..]),
                (int)cell & 7));
        }
    }

    // A group's projection does not carry its index: the subgroup entry is the
    // event rest-index minus the subgroup for a character, so its events can
    // read the group's projected rectangles back by subgroup (ActorInfo, 0x800f1404).
    public static int Entry(BattleEffectTask task, int entry, in SpritePiecePacket packet)
    {
        // Bit 27 of the parts word selects subtraction: entry 10 for subgroup 3 gives 7.
        return (task.U32(0x3C) & 0x8000000) != 0 ? entry - packet.Subgroup : entry;
    }
    // The shadow (overlay 3 foot 0x800fc718 building foot 0x800fc62c, overlay
    // 3 foot 0x800fce54 projecting). The GTE transform scales the view's rows
    // by the size, half the size and zero, so the pieces lie flat on the floor;
    // each piece's two rows are drawn at the mean height of their corners.
    public static void Shadow(BattleEffectTask task, in GteMatrix view, int h, int offsetX, int offsetY,
        List<SpritePiecePacket> into)
    {
        // This averages two values, wrapping the sum to 16 bits and rounding toward zero: -3 and 0
        // give -1, 3 and 0 give 1.
        static short Mean(int a, int b) => (short)(((short)(a + b) + ((short)(a + b) < 0 ? 1 : 0)) >> 1);

        int size = task.S16(0x2C);
        // Integer halving truncates toward zero: size 5 gives 2.
        GteMatrix shadowView = PsxGte.ScaleMatrixRows(in view, size, size / 2, 0);
        // The middle position component comes from +0x84 rather than +0x06 as in Place.
        var (tx, ty, tz) = PsxGte.RotTrans(view with { TX = 0, TY = 0, TZ = 0 }, task.S16(0x02), task.S16(0x84), task.S16(0x0A));
        // The translation is replaced while the scaled rows are kept; the sprite offsets are never
        // added to the shadow.
        GteMatrix sprite = shadowView;
        sprite.TX = view.TX + tx;
        sprite.TY = view.TY + ty;
        sprite.TZ = view.TZ + tz;
        shadowView = sprite;
        uint parts = task.U32(0x40);
        uint flags = task.U32(0x3C);
        int exponent = (int)parts >> 8 & 0x1F;
        int drawn = (int)parts >> 2 & 0x3F;
        bool flipU = (flags & 8) != 0;
        bool flipV = (flags & 16) != 0;
        int steppedSubgroup = -1;
        bool visible = false;
        for (int at = 0; at < drawn; at++)
        {
            Span<byte> part = task.Parts.AsSpan(at * 24, 24);
            uint cell = BinaryPrimitives.ReadUInt32LittleEndian(part[20..]);
            int subgroup = (int)cell & 7;
            if (subgroup != steppedSubgroup)
            {
                steppedSubgroup = subgroup;
                visible = !Hidden(task, subgroup);
            }

            if (!visible)
            {
                continue;
            }

            int spacing = (part[6] + (sbyte)part[8]) << exponent;
            int step = (part[7] + (sbyte)part[9]) << exponent;
            int left = BinaryPrimitives.ReadInt16LittleEndian(part) << exponent;
            int top = BinaryPrimitives.ReadInt16LittleEndian(part[2..]) << exponent;
            if (flipU)
            {
                spacing = -spacing;
                left = -left;
            }

            // FlipV and cell bit 5 cancel each other out; the piece's sign is negated only when
            // exactly one of them is set.
            if (flipV != ((cell & 0x20) != 0))
            {
                step = -step;
                top = -top;
            }

            int x1 = left, x2 = left + spacing;
            int z1 = top, z2 = top + step;
            if ((cell & 0x10) != 0)
            {
                (x1, x2) = (x2, x1);
            }

            if ((cell & 0x20) != 0)
            {
                (z1, z2) = (z2, z1);
            }

            // Corners lie in the x–z plane with y = 0.
            GteProjection a = FieldProjection.Rtps(in shadowView, ((short)x1, 0, (short)z1), h, offsetX, offsetY);
            GteProjection b = FieldProjection.Rtps(in shadowView, ((short)x2, 0, (short)z1), h, offsetX, offsetY);
            GteProjection c = FieldProjection.Rtps(in shadowView, ((short)x2, 0, (short)z2), h, offsetX, offsetY);
            GteProjection d = FieldProjection.Rtps(in shadowView, ((short)x1, 0, (short)z2), h, offsetX, offsetY);
            // Both corners of a row share one y, so each row is drawn level: a and b for the top
            // row, d and c for the bottom row.
            short da = Mean(a.Y, b.Y);
            short db = Mean(d.Y, c.Y);

            int v = part[4];
            int w = part[5];
            int u1 = part[6] - 1;
            int v1 = part[7] - 1;
            into.Add(new SpritePiecePacket(
                (short)a.X, da, (short)b.X, da, (short)d.X, db, (short)c.X, db,
                (byte)v, (byte)w, (byte)(v + u1), (byte)w, (byte)v, (byte)(w + v1), (byte)(v + u1), (byte)(w + v1),
                ShadowColour,
                BinaryPrimitives.ReadUInt16LittleEndian(part[10..]),
                BinaryPrimitives.ReadUInt16LittleEndian(part[12..]),
                subgroup));
        }
    }

    // A highlighted sprite draws in the accent weights: every piece takes the
    // look word at task+0x28 and the rate from the parts word, one below the
    // selected level.
    public static void ApplyLook(BattleEffectTask task)
    {
        // CaptureActorTiling only sets its per-corner look for an
        // untiled body (kind 1).
        uint parts = task.U32(0x3C);
        // Only parts words whose low two bits equal 1 are changed; any other kind returns with the
        // parts untouched.
        if ((parts & 3) != 1)
        {
            return;
        }

        // A background kind draws at the currently selected PsxRecoloringRate
        // (battle overlay foot 0x8006f978), which stays at the base rate's level
        // (0) until a script moves it (BattleBackgroundCommand6).
        int rate = (int)parts >> 5 & 7;
        if (rate is not 0)
        {
            rate--;
        }

        uint cell = task.U32(0x28);
        // This runs over PartCount rather than the drawn count, so parts that are not drawn take
        // the look too.
        for (int at = 0, n = task.PartCount; at < n; at++)
        {
            Span<byte> p = task.Parts.AsSpan(at * 24, 24);
            // This replaces the colour word that Project copies into each packet.
            BinaryPrimitives.WriteUInt32LittleEndian(p[16..], cell);
            ushort drawn = BinaryPrimitives.ReadUInt16LittleEndian(p[10..]);
            // The rate is written from bit 5 upward into the halfword at +10; bits 5 and 6 are
            // cleared first and the other bits are kept.
            BinaryPrimitives.WriteUInt16LittleEndian(p[10..], (ushort)((drawn & ~0x60) | (rate << 5)));
        }
    }
}
