namespace Bramezo;

using System;
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Field;

/// <summary>One Gouraud quadrilateral of the sky: the depth it sorts by, the four projected vertices, and the four vertex colours.</summary>
public readonly record struct WorldMapGouraudQuad(
    int Depth, short X0, short Y0, short X1, short Y1, short X2, short Y2, short X3, short Y3,
    uint C0, uint C1, uint C2, uint C3);

/// <summary>The world-map sky: the vertex-coloured gradient bands and the textured horizon strip, projected from vertex tables in the program image.</summary>
public static class WorldMapSky
{
    /// <summary>The address of the gradient table.</summary>
    public const uint GradientAddress = 0x800737EC;

    /// <summary>The address of the horizon table.</summary>
    public const uint HorizonAddress = 0x80073B04;

    /// <summary>Upper band colour.</summary>
    public const uint Upper = 0xFF7A70;

    /// <summary>Lower band colour.</summary>
    public const uint Lower = 0xFFF5E0;

    /// <summary>Deep band colour.</summary>
    public const uint Deep = 0xC03745;

    /// <summary>The horizon quad's texture page.</summary>
    public const ushort HorizonPage = 62;

    /// <summary>The horizon quad's colour lookup table.</summary>
    public const ushort HorizonClut = 32657;

    /// <summary>Yaw right-shift by two into the strip index.</summary>
    public const int Shift = 2;

    /// <summary>Checks the program words the sky draw was transcribed from.</summary>
    private static void Expect(WorldMapProgram program)
    {
        // Unlike the ship parts, this check runs on every draw.
        program.Expect("sky draw",
            (0x80071b50L, 0x0c01cec1u), (0x80071b58L, 0x0c01cdfbu), (0x80073854L, 0x0c012a4bu), (0x80073888L, 0x0c0124c7u), (0x80073908L, 0x0c0129cfu), (0x80073984L, 0x1440ffc8u), (0x80073c30L, 0x0c012a4bu), (0x80073cecL, 0x0c0129cfu), (0x80073b54L, 0x00073882u), (0x80073b58L, 0x30e7007fu), (0x80073b78L, 0x34e90080u), (0x80073bbcL, 0x34e73f00u), (0x800736e0L, 0x34847a70u), (0x800736e8L, 0x34a5f5e0u), (0x800736f0L, 0x34633745u), (0x8007372cL, 0x24050038u), (0x800739c0L, 0x24050001u), (0x800739f8L, 0x24040110u), (0x800739fcL, 0x240501feu), (0x80073a1cL, 0x24130030u), (0x80073a34L, 0x2402002cu), (0x80073a9cL, 0x24020080u));
    }

    /// <summary>The view turned by the yaw, as a GTE matrix.</summary>
    private static GteMatrix Matrix(in BattlingMatrix view, int yaw)
    {
        BattlingMatrix spin = default;
        BattlingMath.RotMatrixYXZ(0, (short)yaw, 0, ref spin);
        BattlingMath.Compose(view, spin, out var composed);
        return new GteMatrix(composed.M00, composed.M01, composed.M02, composed.M10, composed.M11, composed.M12, composed.M20, composed.M21, composed.M22, composed.Tx, composed.Ty, composed.Tz);
    }

    /// <summary>Projects the four gradient bands; a band whose projection overflows is dropped.</summary>
    public static void Gradient(WorldMapProgram program, in BattlingMatrix view, int yaw, int h, int offsetY, GteDepthCue cue, List<WorldMapGouraudQuad> bands)
    {
        Expect(program);
        bands.Clear();
        var matrix = Matrix(view, yaw);
        for (int i = 0; i < 4; i++)
        {
            // Each band is 32 bytes, holding four vertices of 8 bytes each with x, y and z
            // halfwords at offsets 0, 2 and 4.
            var (x0, x1, x2, x3, flag) = Project(matrix, program, 0x8009a280L + i * 32, h, offsetY, cue);
            // Project sets bit 31 when the band overflowed.
            if ((flag & 0x80000000) != 0)
                continue;
            var c = BandColours[i];
            // A band sorts by its fourth vertex's depth.
            bands.Add(new WorldMapGouraudQuad(x3.Z, (short)x0.X, (short)x0.Y, (short)x1.X, (short)x1.Y, (short)x2.X, (short)x2.Y, (short)x3.X, (short)x3.Y, c[0], c[1], c[2], c[3]));
        }
    }

    /// <summary>The vertex colours per band index.</summary>
    private static readonly uint[][] BandColours =
    {
        new uint[] { Upper, Upper, Lower, Lower },
        new uint[] { Deep, Deep, Upper, Upper },
        new uint[] { Deep, Deep, Deep, Deep },
        new uint[] { Deep, Deep, Deep, Deep },
    };

    /// <summary>Projects the two horizon quads, textured from the strip the yaw selects, both sorted at the second quad's depth; nothing is drawn when the second quad's projection overflows.</summary>
    public static void Horizon(WorldMapProgram program, in BattlingMatrix view, int yaw, int h, int offsetY, GteDepthCue cue, List<WorldMapQuad> quads)
    {
        Expect(program);
        quads.Clear();
        var matrix = Matrix(view, yaw);
        // Shift binds tighter than the mask, so the strip is always 0..127. Yaw 0x0208 gives 130 &
        // 0x7f = 2.
        int strip = (yaw & 0xffff) >> Shift & 0x7f;
        ushort uA = (ushort)strip;
        ushort uB = (ushort)(strip | 128);
        // The low byte is u and the high byte is v. The strip spans 128 columns and rows 0 to 63.
        ushort uC = (ushort)(strip | 63 << 8);
        ushort uD = (ushort)(strip | 128 | 63 << 8);
        var (h0x, h0y, h0z, h0w, h0flag) = Project(matrix, program, 0x8009a300L, h, offsetY, cue);
        var (h1x, h1y, h1z, h1w, h1flag) = Project(matrix, program, 0x8009a320L, h, offsetY, cue);
        if ((h1flag & 0x80000000) != 0)
            return;
        // Both quads share one depth so they sort together.
        int z = h1w.Z;
        foreach (var q in new[] { (h0x, h0y, h0z, h0w), (h1x, h1y, h1z, h1w) })
        {
            var (a, b, c, d) = q;
            quads.Add(new WorldMapQuad(z, (short)a.X, (short)a.Y, (short)b.X, (short)b.Y, (short)c.X, (short)c.Y, (short)d.X, (short)d.Y, 48, 48, 48, HorizonPage, HorizonClut, uA, uB, uC, uD, true));
        }
    }

    /// <summary>Splits a quad at texture column 128: a quad starting at column 0 is returned whole with its right columns at 127; otherwise it is cut where the texture wraps, the vertices interpolated, and returned as two quads.</summary>
    public static IEnumerable<WorldMapQuad> Windowed(WorldMapQuad k)
    {
        int left = k.Uv0 & 0xff;
        int rem = (k.Uv1 & 0xff) - left;
        // A right edge below the left, where u wrapped past 255, is taken as a full 128 columns.
        int c = rem > 0 ? rem : 128;
        int p = k.Uv0 >> 8;
        int q = k.Uv2 >> 8;
        if (left == 0)
        {
            // Column 127 is the last addressable column of the 128-wide window.
            yield return k with { Uv1 = Pack(127, p), Uv3 = Pack(127, q) };
            yield break;
        }

        // f is the fraction of the width where column 128 falls. With left 2 and c 128, f =
        // 126/128: the first quad keeps columns 2..127 and the second gets 0..1. With X0 = 0 and
        // X1 = 256, the cut lands at 252.
        float f = (128f - left) / c;
        short x1 = Interp(k.X0, k.X1);
        short y1 = Interp(k.Y0, k.Y1);
        short x3 = Interp(k.X2, k.X3);
        short y3 = Interp(k.Y2, k.Y3);
        yield return k with { X1 = x1, Y1 = y1, X3 = x3, Y3 = y3, Uv1 = Pack(127, p), Uv3 = Pack(127, q) };
        yield return k with { X0 = x1, Y0 = y1, X2 = x3, Y2 = y3, Uv0 = Pack(0, p), Uv1 = Pack(left - 1, p), Uv2 = Pack(0, q), Uv3 = Pack(left - 1, q) };

        // Math.Round rounds halves to even, so 2.5 becomes 2.
        short Interp(short a, short b) => (short)Math.Round(a + (b - a) * f);
    }

    /// <summary>
    /// u is not masked, so a value above 255 spills into v.
    /// </summary>
    private static ushort Pack(int u, int v) => (ushort)(u | (v << 8));

    private static (GteProjection X0, GteProjection Y0, GteProjection Z0, GteProjection Z3, uint Flags) Project(in GteMatrix matrix, WorldMapProgram program, long at, int h, int offsetY, GteDepthCue cue)
    {
        var x0 = FieldProjection.Rtps(matrix, Vertex(0), h, 160, offsetY);
        var x1 = FieldProjection.Rtps(matrix, Vertex(1), h, 160, offsetY);
        // Only the last two vertices take the depth cue.
        var z0 = FieldProjection.Rtps(matrix, Vertex(2), h, 160, offsetY, cue);
        var z3 = FieldProjection.Rtps(matrix, Vertex(3), h, 160, offsetY, cue);
        uint raw = x0.Flag | x1.Flag | z0.Flag;
        // Only the first three vertices' flags are tested against this mask. The fourth's flags
        // are merged afterwards unmasked, so its own bit 31 also marks overflow.
        if ((raw & 0x7f87e000) != 0)
            raw |= 0x80000000;
        return (x0, x1, z0, z3, raw | z3.Flag);

        (int, int, int) Vertex(int index) => ((int)program.Half(at + index * 8), (int)program.Half(at + index * 8 + 2), (int)program.Half(at + index * 8 + 4));
    }
}
