using System;
using System.Numerics;

namespace Bramezo.Field;

/// <summary>A compacted 3x3 rotation with a 1:4096 fixed point; TX, TY and TZ are the full-word translation.</summary>
public record struct GteMatrix(
    short M11, short M12, short M13,
    short M21, short M22, short M23,
    short M31, short M32, short M33,
    int TX, int TY, int TZ)
{
    /// <summary>
    /// 4096 is 1.0 in the 1:4096 format.
    /// </summary>
    public static readonly GteMatrix Identity = new(4096, 0, 0, 0, 4096, 0, 0, 0, 4096, 0, 0, 0);

    /// <summary>
    /// Any index past 7 reads M33.
    /// </summary>
    public short this[int row, int column] => (row * 3 + column) switch
    {
        0 => M11, 1 => M12, 2 => M13, 3 => M21, 4 => M22, 5 => M23, 6 => M31, 7 => M32, _ => M33,
    };
}

/// <summary>The screen position, depth and FLAG of one projected point.</summary>
public readonly record struct GteProjection(int X, int Y, int Z, uint Flag);

/// <summary>The depth cue coefficients DQA and DQB.</summary>
public readonly record struct GteDepthCue(int Dqa, int Dqb)
{
    /// <summary>SetFogNearFar (80048ab0): a span below 100 keeps the current values; the division breaks 7 when h is 0.</summary>
    public GteDepthCue FogNearFar(int near, int far, int h)
    {
        int fog = far - near;
        // The span is checked before h, so a span below 100 returns unchanged even when h is 0.
        if (fog < 100) return this;
        if (h == 0) throw new DivideByZeroException("SetFogNearFar (80048ab0) divides by the projection distance 0 (break 7 at 80048b50).");
        // Near 100, far 1000 and h 256 give span 900, a -111, Dqa -111 and Dqb 4551 << 12.
        int a = -near * far / fog, dqa = (far << 12) / fog;
        return new(Math.Clamp((a << 8) / h, -32768, 32767), dqa << 12);
    }

    public static GteDepthCue Battle => InitGeom;

    /// <summary>
    /// MAC0 is truncated to 32 bits before the shift, and IR0 is then held to 0..4096.
    /// </summary>
    public int Ir0(long n) => (int)Math.Clamp((long)(int)(Dqb + Dqa * n) >> 12, 0L, 0x1000L);

    /// <summary>
    /// Bit 16 marks MAC0 above the 32-bit range, bit 15 marks it below, and bit 12 marks IR0
    /// outside 0..4096.
    /// </summary>
    public uint Flags(long n)
    {
        long mac0 = Dqb + Dqa * n;
        uint flags = 0;
        if (mac0 > int.MaxValue) flags |= 1u << 16;
        else if (mac0 < int.MinValue) flags |= 1u << 15;
        long value = mac0 >> 12;
        if (value is < 0 or > 0x1000) flags |= 1u << 12;
        return flags;
    }

    /// <summary>
    /// At quotient 0 these give MAC0 0x1400000, and IR0 is clamped from 5120 to 4096.
    /// </summary>
    public static readonly GteDepthCue InitGeom = new(-4194, 0x140_0000);

    /// <summary>FLAG bit 15 of the depth cue at the given depth.</summary>
    public bool NegativeOverflow(int sz3, int h) => (Flags(FieldProjection.Divide(h, sz3)) & (1u << 15)) != 0;
}

/// <summary>The field's projection arithmetic, as the geometry unit computes it rather than with floats.</summary>
public static class FieldProjection
{
    /// <summary>The projected screen center.</summary>
    public const int OffsetX = 160, OffsetY = 112;

    /// <summary>The unsigned-reciprocal table the divider indexes.</summary>
    private static ushort[] BuildUnr()
    {
        var table = new ushort[0x101];
        // The normalized divisor 0x8000..0xFFFF indexes 0..0x100, hence 257 entries; entry 0 is
        // 255, and the last goes negative and is held at 0.
        for (int n = 0; n < table.Length; n++) table[n] = (ushort)Math.Max(0, (0x40000 / (n + 256) + 1) / 2 - 257);
        return table;
    }
    private static readonly ushort[] Unr = BuildUnr();

    private static int Saturate16(long value) => (int)Math.Clamp(value, -32768L, 32767L);

    public static (int X, int Y) RotTransPers(in GteMatrix m, (int X, int Y, int Z) vector, int h, int offsetX = OffsetX, int offsetY = OffsetY)
    {
        var projection = Rtps(m, vector, h, offsetX, offsetY);
        return (projection.X, projection.Y);
    }

    /// <summary>The divider: the table's reciprocal with a Newton-Raphson correction, saturated at 0x1FFFF.</summary>
    public static long Divide(int h, int sz)
    {
        // Quotients of 2.0 or more saturate here; this also covers sz 0 when h is not negative.
        if (h >= sz * 2) return 0x1FFFF;
        // Shifts sz until bit 15 is set and shifts h by the same amount, so the ratio is
        // unchanged.
        int s = 0;
        while (s < 16 && (sz << s & 0x8000) == 0) s++;
        long z = (long)h << s, divisor = (long)sz << s;
        long reciprocal = Unr[(divisor - 0x7FC0) >> 7] + 0x101;
        divisor = (0x2000080 - divisor * reciprocal) >> 8;
        divisor = (0x80 + divisor * reciprocal) >> 8;
        // The result is h/sz with 16 fraction bits: h 256 and sz 512 give reciprocal 512, divisor
        // 0x20000 and result 0x8000 (0.5).
        return Math.Min(0x1FFFF, (z * divisor + 0x8000) >> 16);
    }

    /// <summary>RTPS: rotates, translates and projects one point, with an optional depth cue.</summary>
    public static GteProjection Rtps(in GteMatrix m, (int X, int Y, int Z) vector, int h, int offsetX, int offsetY)
        => Rtps(m, vector, h, offsetX, offsetY, null);

    public static GteProjection Rtps(in GteMatrix m, (int X, int Y, int Z) vector, int h, int offsetX, int offsetY, GteDepthCue? cue)
    {
        uint flag = 0;
        var coordinates = new long[3];
        // The vector components are truncated to 16 bits first.
        int[] translation = { m.TX, m.TY, m.TZ }, v = { (short)vector.X, (short)vector.Y, (short)vector.Z };
        for (int n = 0; n < 3; n++)
        {
            // The translation is scaled by 4096 to match the matrix's fixed point.
            long sum = translation[n] * 4096L;
            for (int column = 0; column < 3; column++) sum += m[n, column] * (long)v[column];
            // For rows 1..3, bits 30..28 mark a sum at or above 2^43 and bits 27..25 a sum below
            // -2^43.
            if (sum >= 0x0800_0000_0000L) flag |= 1u << (30 - n);
            else if (sum < -0x0800_0000_0000L) flag |= 1u << (27 - n);
            // Truncated to 32 bits after the shift; the 16-bit checks below see that value.
            coordinates[n] = (int)(sum >> 12);
        }
        if (coordinates[0] is < -32768 or > 32767) flag |= 1 << 24;
        if (coordinates[1] is < -32768 or > 32767) flag |= 1 << 23;
        if (coordinates[2] is < -32768 or > 32767) flag |= 1 << 22;
        int px = Saturate16(coordinates[0]), py = Saturate16(coordinates[1]);
        // SZ3 is held to 0..0xFFFF, and bit 18 marks the clamp.
        if (coordinates[2] is < 0 or > 0xFFFF) flag |= 1 << 18;
        int sz = (int)Math.Clamp(coordinates[2], 0L, 0xFFFFL);

        long quotient = Divide(h, sz);
        // Bit 17 marks the saturated division, tested with the same condition Divide uses.
        if (h >= sz * 2) flag |= 1 << 17;
        if (cue is { } c) flag |= c.Flags(quotient);

        // Quotient 0x8000 and px 100 give 50 + 160 = 210.
        long screenX = quotient * px + ((long)offsetX << 16) >> 16, screenY = quotient * py + ((long)offsetY << 16) >> 16;
        if (screenX is < -1024 or > 1023) flag |= 1 << 14;
        if (screenY is < -1024 or > 1023) flag |= 1 << 13;
        // Bit 31 sums only bits 30..23 and 18..13; bits 22 and 12 never set it.
        if ((flag & 0x7F87_E000) != 0) flag |= 1u << 31;
        return new((int)Math.Clamp(screenX, -1024L, 1023L), (int)Math.Clamp(screenY, -1024L, 1023L), sz, flag);
    }

    /// <summary>Whether a projected point lies outside x -39..359 or y -9..313.</summary>
    public static bool OffScreen(int x, int y) => unchecked((uint)(y + 9) >= 323u) || !unchecked((uint)(x + 39) < 399u);

    /// <summary>The matrix a model vertex is projected with: the actor's rotation, scaled, with its position as the
    /// translation.</summary>
    public static GteMatrix ActorMatrix(FieldActor actor, Fixed3 position, int scaleX = 4096,
        int scaleY = 4096, int scaleZ = 4096)
    {
        var local = PsxGte.RotMatrix((short)actor.RotationX, (short)actor.RotationY, (short)actor.RotationZ);
        var placement = PsxGte.ScaleMatrix(local, scaleX, scaleY, scaleZ);
        // Each translation component keeps only the position bits above the low 16.
        placement = placement with { TX = position.X >> 16 };
        placement = placement with { TY = position.Y >> 16 };
        placement = placement with { TZ = position.Z >> 16 };
        return placement;
    }

    /// <summary>Projects a point lifted above an actor through the view and the actor's matrix combined.</summary>
    public static (int X, int Y) ActorPoint(in GteMatrix view, in GteMatrix actor, int lift, int h)
    {
        var combined = PsxGte.CompMatrix(view, actor);
        // The lift runs along the combined matrix's Y axis and is projected about the default
        // screen center.
        return RotTransPers(combined, (0, lift, 0), h);
    }
}
