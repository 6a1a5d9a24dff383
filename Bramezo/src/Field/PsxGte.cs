/*
 * Bridges the GTE matrix layout (M11..M33 with TX..TZ) and BattlingMatrix (M00..M22 with Tx..Tz).
 * Each operation converts its inputs, runs the matching BattlingMath routine and converts the
 * result back. The class keeps no state. LookAt builds on the same helpers, deriving an orthogonal
 * camera basis from fixed-point positions by normalized cross products.
 */
using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>The deterministic PSX matrix operations consumed by original field data.</summary>
public static class PsxGte
{
    /// <summary>
    /// The one-based GTE element at row r, column c goes to zero-based M(r-1)(c-1); the translation
    /// moves across unchanged, and ToGteMatrix reverses the mapping.
    /// </summary>
    public static BattlingMatrix ToBattlingMatrix(in GteMatrix m)
        => new()
        {
            M00 = m.M11,
            M01 = m.M12,
            M02 = m.M13,
            M10 = m.M21,
            M11 = m.M22,
            M12 = m.M23,
            M20 = m.M31,
            M21 = m.M32,
            M22 = m.M33,
            Tx = m.TX,
            Ty = m.TY,
            Tz = m.TZ
        };

    private static GteMatrix ToGteMatrix(in BattlingMatrix m)
        => new(
            m.M00,
            m.M01,
            m.M02,
            m.M10,
            m.M11,
            m.M12,
            m.M20,
            m.M21,
            m.M22,
            m.Tx,
            m.Ty,
            m.Tz);

    public static GteMatrix RotMatrix(short x, short y, short z)
    {
        BattlingMatrix p = new();
        BattlingMath.RotMatrix(x, y, z, ref p);
        return ToGteMatrix(p);
    }

    public static GteMatrix CompMatrix(in GteMatrix m0, in GteMatrix m1)
    {
        BattlingMatrix p, a = ToBattlingMatrix(m0), b = ToBattlingMatrix(m1);
        BattlingMath.Compose(in a, in b, out p);
        return ToGteMatrix(p);
    }

    /// <summary>
    /// Both translations are zeroed before composing, so the product's 3x3 part depends only on the
    /// two rotations. The result then takes m1's translation as is, not a transformed one.
    /// </summary>
    public static GteMatrix MulMatrix(in GteMatrix m0, in GteMatrix m1)
    {
        GteMatrix r;
        GteMatrix first = m0;
        first.TX = 0;
        first.TY = 0;
        first.TZ = 0;
        GteMatrix second = m1;
        second.TX = 0;
        second.TY = 0;
        second.TZ = 0;
        r = CompMatrix(first, second);
        r.TX = m1.TX;
        r.TY = m1.TY;
        r.TZ = m1.TZ;
        return r;
    }

    public static GteMatrix ScaleMatrixRows(in GteMatrix m, int x, int y, int z)
    {
        BattlingMatrix p = ToBattlingMatrix(m);
        BattlingMath.ScaleMatrixRows(ref p, x, y, z);
        return ToGteMatrix(p);
    }

    public static GteMatrix ScaleMatrix(in GteMatrix m, int x, int y, int z)
    {
        BattlingMatrix p = ToBattlingMatrix(m);
        BattlingMath.ScaleMatrix(ref p, x, y, z);
        return ToGteMatrix(p);
    }

    public static (short X, short Y, short Z) RotTransShort(in GteMatrix m, int x, int y, int z)
    {
        // Saturates instead of wrapping: 40000 becomes 32767 and -40000 becomes -32768.
        static short S(int value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);
        var value = RotTrans(m, x, y, z);
        return (S(value.X), S(value.Y), S(value.Z));
    }

    public static (int X, int Y, int Z) RotTrans(in GteMatrix m, int x, int y, int z)
    {
        BattlingVector v;
        BattlingMatrix r = ToBattlingMatrix(m);
        v = BattlingMath.ApplyShort(r, x, y, z, true);
        return (v.X, v.Y, v.Z);
    }

    public static GteMatrix LookAt(Fixed3 eye, Fixed3 target, Fixed3 up)
    {
        BattlingVector side, recomputed, forward;
        GteMatrix right;
        // Shifting right by 16 drops the low 16 bits of each component, so the vector math below
        // works on the reduced values.
        var f = new BattlingVector((target.X - eye.X) >> 16, (target.Y - eye.Y) >> 16, (target.Z - eye.Z) >> 16);
        forward = NormalizeVector(f);
        f = new BattlingVector(up.X >> 16, up.Y >> 16, up.Z >> 16);
        // The side axis is up crossed with forward. Crossing forward with side then gives an up
        // axis perpendicular to both, even when the given up is not.
        var rightSeed = BattlingMath.OuterProduct12(f, forward);
        side = NormalizeVector(rightSeed);
        f = BattlingMath.OuterProduct12(forward, side);
        recomputed = NormalizeVector(f);
        // The rows hold side, recomputed up and forward in that order, with no translation yet.
        right = new((short)side.X, (short)side.Y, (short)side.Z, (short)recomputed.X, (short)recomputed.Y,
            (short)recomputed.Z, (short)forward.X, (short)forward.Y, (short)forward.Z, 0, 0, 0);
        BattlingMatrix rotation = ToBattlingMatrix(right);
        // Each eye component is cut to a short before being multiplied by 3, then rotated into
        // camera axes. The negated result becomes the translation.
        BattlingVector translation = BattlingMath.ApplyShort(
            rotation,
            (short)(eye.X >> 16) * 3,
            (short)(eye.Y >> 16) * 3,
            (short)(eye.Z >> 16) * 3,
            false);
        var r = right;
        r.TX = -translation.X;
        r.TY = -translation.Y;
        r.TZ = -translation.Z;
        return r;
    }

    /// <summary>
    /// Converts Normalize's direction output back into a BattlingVector.
    /// </summary>
    internal static BattlingVector NormalizeVector(in BattlingVector v)
    {
        BattlingMath.Normalize(v.X, v.Y, v.Z, out BattlingDirection direction);
        return new BattlingVector(direction.X, direction.Y, direction.Z);
    }
}
