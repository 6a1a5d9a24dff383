using System;
using System.Numerics;

namespace Bramezo.Battling;

/// <summary>
/// The kernel's fixed-point geometry as the GTE library does it: angles of 4096 to the turn,
/// sines, cosines and matrix elements with 12 fraction bits (4096 is one), matrix products
/// shifted down by 12 and saturated to 16 bits, short vectors cut to 16 bits on the way in.
/// </summary>
public static class BattlingMath
{
    /// <summary>rsin for every angle of the turn: 4096 times the sine, rounded.</summary>
    private static readonly short[] SineTable = BuildSines();

    /// <summary>
    /// Square roots of 64..255 in 12-bit fraction, scaled to the root of 64 (4096 is the root
    /// of 64): the entry of n is the floor of 512 times the root of n.
    /// </summary>
    private static readonly short[] RootTable = BuildRoots();

    /// <summary>
    /// Inverse square roots of 64..255: the entry of n is the floor of 32768 over the root of n,
    /// so 64 gives 4096. A square shifted by an even count into 64..255 picks its entry.
    /// </summary>
    public static readonly short[] InverseRootTable = BuildInverseRoots();

    private static short[] BuildSines()
    {
        short[] table = new short[4096];
        for (int a = 0; a < table.Length; a++)
            table[a] = (short)Math.Round(Math.Sin(a * Math.PI / 2048) * 4096, MidpointRounding.AwayFromZero);
        return table;
    }

    private static short[] BuildRoots()
    {
        short[] table = new short[192];
        for (int n = 64; n < 256; n++)
            table[n - 64] = (short)Floor(i => (long)i * i <= 262144L * n);
        return table;
    }

    private static short[] BuildInverseRoots()
    {
        short[] table = new short[192];
        for (int n = 64; n < 256; n++)
            table[n - 64] = (short)Floor(i => (long)i * i * n <= 1L << 30);
        return table;
    }

    /// <summary>The largest value below 32768 that still passes the test.</summary>
    private static int Floor(Func<int, bool> fits)
    {
        int low = 0, high = 32767;
        while (low < high)
        {
            int middle = (low + high + 1) >> 1;
            if (fits(middle)) low = middle;
            else high = middle - 1;
        }
        return low;
    }

    /// <summary>rsin: 4096 times the sine of an angle of 4096 to the turn.</summary>
    public static int Sin(int angle) => SineTable[angle & 0xFFF];

    /// <summary>rcos: 4096 times the cosine of an angle of 4096 to the turn.</summary>
    public static int Cos(int angle) => SineTable[(angle + 1024) & 0xFFF];

    /// <summary>
    /// SquareRoot0: the whole square root of a 32-bit value from the root table. The value is
    /// shifted by an even count until it lies in 64..255, and the entry is shifted back by half
    /// that count; 0 gives 0.
    /// </summary>
    public static int SquareRoot0(int value)
    {
        if (value == 0) return 0;
        int lead = BitOperations.LeadingZeroCount((uint)value) & ~1;
        int normalized = lead >= 24 ? value << lead - 24 : value >> 24 - lead;
        return (RootTable[normalized - 64] << ((31 - lead) >> 1)) >> 12;
    }

    /// <summary>The same root for a sum of squares too wide for 32 bits.</summary>
    private static int SquareRoot(long value)
    {
        if (value <= int.MaxValue) return SquareRoot0((int)value);
        int lead = BitOperations.LeadingZeroCount((ulong)value) & ~1;
        // lead is at most 32 here, so the value is always shifted down.
        int normalized = (int)(value >> 56 - lead);
        return (int)(((long)RootTable[normalized - 64] << ((63 - lead) >> 1)) >> 12);
    }

    /// <summary>
    /// VectorNormalS: the direction of (x, y, z) with 4096 as one. Each component is cut to 16
    /// bits; the sum of squares is shifted by an even count into the inverse-root table's range
    /// and the components are scaled by the entry and shifted back by half the count. A zero
    /// vector stays zero.
    /// </summary>
    public static void Normalize(int x, int y, int z, out BattlingDirection direction)
    {
        int a = (short)x, b = (short)y, c = (short)z;
        uint square = (uint)(a * a) + (uint)(b * b) + (uint)(c * c);
        direction = default;
        if (square == 0) return;
        int lead = BitOperations.LeadingZeroCount(square) & ~1;
        int normalized = (int)(lead >= 24 ? square << lead - 24 : square >> 24 - lead);
        int entry = InverseRootTable[normalized - 64];
        int shift = (31 - lead) >> 1;
        direction.X = (short)((long)a * entry >> shift);
        direction.Y = (short)((long)b * entry >> shift);
        direction.Z = (short)((long)c * entry >> shift);
    }

    /// <summary>The length of a vector, from the root table.</summary>
    public static int Length(in BattlingVector v)
        => SquareRoot((long)v.X * v.X + (long)v.Y * v.Y + (long)v.Z * v.Z);

    /// <summary>The length of a vector's x and z, y left out.</summary>
    public static int LengthXZ(in BattlingVector v)
        => SquareRoot((long)v.X * v.X + (long)v.Z * v.Z);

    /// <summary>The distance between two points.</summary>
    public static int Distance(in BattlingVector a, in BattlingVector b)
        => Length(new BattlingVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z));

    /// <summary>The distance between two points across x and z.</summary>
    public static int DistanceXZ(in BattlingVector a, in BattlingVector b)
        => LengthXZ(new BattlingVector(a.X - b.X, 0, a.Z - b.Z));

    /// <summary>
    /// Turns an angle toward a target by at most step, the short way round the 4096 turn. When
    /// the target lies exactly half a turn away, the random draw picks the side.
    /// </summary>
    public static int Approach(int current, int target, int step, ref BattlingRandom random)
    {
        int delta = (target - current) & 0xFFF;
        if (delta > 2048 || delta == 2048 && (random.Next() & 1) != 0) delta -= 4096;
        if (delta > step) delta = step;
        else if (delta < -step) delta = -step;
        return current + delta;
    }

    /// <summary>
    /// NormalClip (NCLIP): the winding of three points, each packed as one word with its first
    /// axis in the low 16 bits and its second in the high 16 bits. Positive for one turning
    /// sense, negative for the other, zero when the points are on a line.
    /// </summary>
    public static int NormalClip(int first, int second, int third)
    {
        long x0 = (short)first, y0 = (short)(first >> 16);
        long x1 = (short)second, y1 = (short)(second >> 16);
        long x2 = (short)third, y2 = (short)(third >> 16);
        return (int)(x0 * y1 + x1 * y2 + x2 * y0 - x0 * y2 - x1 * y0 - x2 * y1);
    }

    /// <summary>OuterProduct0: the cross product a × b of two vectors cut to 16 bits, unshifted.</summary>
    public static BattlingVector OuterProduct0(in BattlingVector a, in BattlingVector b)
        => Outer(a, b, 0);

    /// <summary>OuterProduct12: the cross product a × b of two vectors cut to 16 bits, shifted
    /// down by 12 so that two unit vectors give a unit vector.</summary>
    public static BattlingVector OuterProduct12(in BattlingVector a, in BattlingVector b)
        => Outer(a, b, 12);

    private static BattlingVector Outer(in BattlingVector a, in BattlingVector b, int shift)
    {
        long ax = (short)a.X, ay = (short)a.Y, az = (short)a.Z;
        long bx = (short)b.X, by = (short)b.Y, bz = (short)b.Z;
        return new BattlingVector(
            (int)(ay * bz - az * by >> shift),
            (int)(az * bx - ax * bz >> shift),
            (int)(ax * by - ay * bx >> shift));
    }

    /// <summary>
    /// ApplyMatrixLV: turns a 32-bit vector by the matrix's rotation, with full precision and
    /// without the translation.
    /// </summary>
    public static void Apply(in BattlingMatrix m, in BattlingVector v, out BattlingVector result)
    {
        long x = v.X, y = v.Y, z = v.Z;
        result = new BattlingVector(
            (int)(m.M00 * x + m.M01 * y + m.M02 * z >> 12),
            (int)(m.M10 * x + m.M11 * y + m.M12 * z >> 12),
            (int)(m.M20 * x + m.M21 * y + m.M22 * z >> 12));
    }

    /// <summary>
    /// ApplyMatrix/RotTrans: turns a short vector (each component cut to 16 bits) by the
    /// matrix's rotation and, when translate is set, adds the matrix's translation. The result
    /// is not saturated.
    /// </summary>
    public static BattlingVector ApplyShort(in BattlingMatrix m, int x, int y, int z, bool translate = false)
    {
        long a = (short)x, b = (short)y, c = (short)z;
        var result = new BattlingVector(
            (int)(m.M00 * a + m.M01 * b + m.M02 * c >> 12),
            (int)(m.M10 * a + m.M11 * b + m.M12 * c >> 12),
            (int)(m.M20 * a + m.M21 * b + m.M22 * c >> 12));
        if (translate)
        {
            result.X += m.Tx;
            result.Y += m.Ty;
            result.Z += m.Tz;
        }
        return result;
    }

    /// <summary>Saturates a product to the 16 bits of a matrix element: 40000 becomes 32767.</summary>
    private static short Element(long value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    /// <summary>MulMatrix0: result's rotation becomes a·b; result's translation is kept. The
    /// result may be either operand.</summary>
    public static void MulMatrix0(in BattlingMatrix a, in BattlingMatrix b, ref BattlingMatrix result)
    {
        BattlingMatrix product = Product(a, b);
        product.Tx = result.Tx;
        product.Ty = result.Ty;
        product.Tz = result.Tz;
        result = product;
    }

    /// <summary>
    /// CompMatrix: the rotation a·b, and the translation b's translation turned by a plus a's,
    /// so that the result carries a point first through b and then through a.
    /// </summary>
    public static void Compose(in BattlingMatrix a, in BattlingMatrix b, out BattlingMatrix result)
    {
        BattlingMatrix product = Product(a, b);
        long x = b.Tx, y = b.Ty, z = b.Tz;
        product.Tx = (int)(a.M00 * x + a.M01 * y + a.M02 * z >> 12) + a.Tx;
        product.Ty = (int)(a.M10 * x + a.M11 * y + a.M12 * z >> 12) + a.Ty;
        product.Tz = (int)(a.M20 * x + a.M21 * y + a.M22 * z >> 12) + a.Tz;
        result = product;
    }

    /// <summary>The rotation a·b with a zero translation.</summary>
    private static BattlingMatrix Product(in BattlingMatrix a, in BattlingMatrix b)
    {
        short E(short r0, short r1, short r2, short c0, short c1, short c2)
            => Element((long)r0 * c0 + (long)r1 * c1 + (long)r2 * c2 >> 12);
        return new BattlingMatrix
        {
            M00 = E(a.M00, a.M01, a.M02, b.M00, b.M10, b.M20),
            M01 = E(a.M00, a.M01, a.M02, b.M01, b.M11, b.M21),
            M02 = E(a.M00, a.M01, a.M02, b.M02, b.M12, b.M22),
            M10 = E(a.M10, a.M11, a.M12, b.M00, b.M10, b.M20),
            M11 = E(a.M10, a.M11, a.M12, b.M01, b.M11, b.M21),
            M12 = E(a.M10, a.M11, a.M12, b.M02, b.M12, b.M22),
            M20 = E(a.M20, a.M21, a.M22, b.M00, b.M10, b.M20),
            M21 = E(a.M20, a.M21, a.M22, b.M01, b.M11, b.M21),
            M22 = E(a.M20, a.M21, a.M22, b.M02, b.M12, b.M22),
        };
    }

    /// <summary>TransposeMatrix: the rotation mirrored about its diagonal; the translation is
    /// not carried over.</summary>
    public static void Transpose(in BattlingMatrix m, out BattlingMatrix result)
        => result = new BattlingMatrix
        {
            M00 = m.M00, M01 = m.M10, M02 = m.M20,
            M10 = m.M01, M11 = m.M11, M12 = m.M21,
            M20 = m.M02, M21 = m.M12, M22 = m.M22,
        };

    /// <summary>ScaleMatrix: scales the rotation's columns by x, y and z (4096 is one), so the
    /// scale applies to a point before the rotation does.</summary>
    public static void ScaleMatrix(ref BattlingMatrix m, int x, int y, int z)
    {
        m.M00 = Element((long)m.M00 * x >> 12); m.M01 = Element((long)m.M01 * y >> 12); m.M02 = Element((long)m.M02 * z >> 12);
        m.M10 = Element((long)m.M10 * x >> 12); m.M11 = Element((long)m.M11 * y >> 12); m.M12 = Element((long)m.M12 * z >> 12);
        m.M20 = Element((long)m.M20 * x >> 12); m.M21 = Element((long)m.M21 * y >> 12); m.M22 = Element((long)m.M22 * z >> 12);
    }

    /// <summary>The column scaling of <see cref="ScaleMatrix"/>, for a model's own scale.</summary>
    public static void ScaleColumns(ref BattlingMatrix m, int x, int y, int z) => ScaleMatrix(ref m, x, y, z);

    /// <summary>ScaleMatrixL: scales the rotation's rows by x, y and z (4096 is one), so the
    /// scale applies to a point after the rotation does.</summary>
    public static void ScaleMatrixRows(ref BattlingMatrix m, int x, int y, int z)
    {
        m.M00 = Element((long)m.M00 * x >> 12); m.M01 = Element((long)m.M01 * x >> 12); m.M02 = Element((long)m.M02 * x >> 12);
        m.M10 = Element((long)m.M10 * y >> 12); m.M11 = Element((long)m.M11 * y >> 12); m.M12 = Element((long)m.M12 * y >> 12);
        m.M20 = Element((long)m.M20 * z >> 12); m.M21 = Element((long)m.M21 * z >> 12); m.M22 = Element((long)m.M22 * z >> 12);
    }

    /// <summary>
    /// RotMatrix: the rotation Rx·Ry·Rz from three angles, so a point turns about z first, then
    /// y, then x. The translation is kept.
    /// </summary>
    public static void RotMatrix(int x, int y, int z, ref BattlingMatrix m)
    {
        int sx = Sin(x), cx = Cos(x), sy = Sin(y), cy = Cos(y), sz = Sin(z), cz = Cos(z);
        m.M00 = (short)(cy * cz >> 12);
        m.M01 = (short)(-cy * sz >> 12);
        m.M02 = (short)sy;
        m.M10 = (short)((cx * sz >> 12) + ((sx * sy >> 12) * cz >> 12));
        m.M11 = (short)((cx * cz >> 12) - ((sx * sy >> 12) * sz >> 12));
        m.M12 = (short)(-sx * cy >> 12);
        m.M20 = (short)((sx * sz >> 12) - ((cx * sy >> 12) * cz >> 12));
        m.M21 = (short)((sx * cz >> 12) + ((cx * sy >> 12) * sz >> 12));
        m.M22 = (short)(cx * cy >> 12);
    }

    /// <summary>
    /// RotMatrixYXZ: the rotation Ry·Rx·Rz, so a point turns about z first, then x, then y.
    /// The translation is kept.
    /// </summary>
    public static void RotMatrixYXZ(int x, int y, int z, ref BattlingMatrix m)
    {
        int sx = Sin(x), cx = Cos(x), sy = Sin(y), cy = Cos(y), sz = Sin(z), cz = Cos(z);
        m.M00 = (short)((cy * cz >> 12) + ((sy * sx >> 12) * sz >> 12));
        m.M01 = (short)(((sy * sx >> 12) * cz >> 12) - (cy * sz >> 12));
        m.M02 = (short)(sy * cx >> 12);
        m.M10 = (short)(cx * sz >> 12);
        m.M11 = (short)(cx * cz >> 12);
        m.M12 = (short)-sx;
        m.M20 = (short)(((cy * sx >> 12) * sz >> 12) - (sy * cz >> 12));
        m.M21 = (short)((sy * sz >> 12) + ((cy * sx >> 12) * cz >> 12));
        m.M22 = (short)(cy * cx >> 12);
    }

    /// <summary>
    /// RotMatrixZYX: the rotation Rz·Ry·Rx, so a point turns about x first, then y, then z.
    /// The translation is kept.
    /// </summary>
    public static void RotMatrixZyx(int x, int y, int z, ref BattlingMatrix m)
    {
        int sx = Sin(x), cx = Cos(x), sy = Sin(y), cy = Cos(y), sz = Sin(z), cz = Cos(z);
        m.M00 = (short)(cz * cy >> 12);
        m.M01 = (short)(((cz * sy >> 12) * sx >> 12) - (sz * cx >> 12));
        m.M02 = (short)(((cz * sy >> 12) * cx >> 12) + (sz * sx >> 12));
        m.M10 = (short)(sz * cy >> 12);
        m.M11 = (short)(((sz * sy >> 12) * sx >> 12) + (cz * cx >> 12));
        m.M12 = (short)(((sz * sy >> 12) * cx >> 12) - (cz * sx >> 12));
        m.M20 = (short)-sy;
        m.M21 = (short)(cy * sx >> 12);
        m.M22 = (short)(cy * cx >> 12);
    }

    /// <summary>RotMatrixX: m becomes Rx·m, a turn about x after m's own. The translation is kept.</summary>
    public static void RotMatrixX(int angle, ref BattlingMatrix m)
    {
        int s = Sin(angle), c = Cos(angle);
        (short m10, short m11, short m12) = (m.M10, m.M11, m.M12);
        (short m20, short m21, short m22) = (m.M20, m.M21, m.M22);
        m.M10 = Element(c * m10 - s * m20 >> 12); m.M11 = Element(c * m11 - s * m21 >> 12); m.M12 = Element(c * m12 - s * m22 >> 12);
        m.M20 = Element(s * m10 + c * m20 >> 12); m.M21 = Element(s * m11 + c * m21 >> 12); m.M22 = Element(s * m12 + c * m22 >> 12);
    }

    /// <summary>RotMatrixY: m becomes Ry·m, a turn about y after m's own. The translation is kept.</summary>
    public static void RotMatrixY(int angle, ref BattlingMatrix m)
    {
        int s = Sin(angle), c = Cos(angle);
        (short m00, short m01, short m02) = (m.M00, m.M01, m.M02);
        (short m20, short m21, short m22) = (m.M20, m.M21, m.M22);
        m.M00 = Element(c * m00 + s * m20 >> 12); m.M01 = Element(c * m01 + s * m21 >> 12); m.M02 = Element(c * m02 + s * m22 >> 12);
        m.M20 = Element(c * m20 - s * m00 >> 12); m.M21 = Element(c * m21 - s * m01 >> 12); m.M22 = Element(c * m22 - s * m02 >> 12);
    }

    /// <summary>RotMatrixZ: m becomes Rz·m, a turn about z after m's own. The translation is kept.</summary>
    public static void RotMatrixZ(int angle, ref BattlingMatrix m)
    {
        int s = Sin(angle), c = Cos(angle);
        (short m00, short m01, short m02) = (m.M00, m.M01, m.M02);
        (short m10, short m11, short m12) = (m.M10, m.M11, m.M12);
        m.M00 = Element(c * m00 - s * m10 >> 12); m.M01 = Element(c * m01 - s * m11 >> 12); m.M02 = Element(c * m02 - s * m12 >> 12);
        m.M10 = Element(s * m00 + c * m10 >> 12); m.M11 = Element(s * m01 + c * m11 >> 12); m.M12 = Element(s * m02 + c * m12 >> 12);
    }
}
