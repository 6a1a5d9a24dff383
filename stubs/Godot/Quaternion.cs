// The engine's stand-in (see stubs/README.md): a rotation quaternion.
using System.Globalization;

namespace Godot;

// X, Y and Z are the vector part and W the scalar part; q1 * q2 applies q2 first, as Basis
// products do.
public partial struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    // The rotation by angle radians about axis (a unit vector).
    public Quaternion(Vector3 axis, float angle)
    {
        // Godot throws ArgumentException in debug builds when axis is not normalized. This stub
        // takes any axis, and a non-unit axis gives a non-unit quaternion.
        float sin = MathF.Sin(angle * 0.5f);
        X = axis.X * sin;
        Y = axis.Y * sin;
        Z = axis.Z * sin;
        W = MathF.Cos(angle * 0.5f);
    }

    // The rotation of a rotation basis (orthonormal, determinant 1).
    public Quaternion(Basis basis)
    {
        // m[row, column]
        float m00 = basis.X.X, m10 = basis.X.Y, m20 = basis.X.Z;
        float m01 = basis.Y.X, m11 = basis.Y.Y, m21 = basis.Y.Z;
        float m02 = basis.Z.X, m12 = basis.Z.Y, m22 = basis.Z.Z;
        float trace = m00 + m11 + m22;
        // Each branch divides by the largest of the four terms, to keep precision.
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            (X, Y, Z, W) = ((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4f);
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            (X, Y, Z, W) = (s / 4f, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            (X, Y, Z, W) = ((m01 + m10) / s, s / 4f, (m12 + m21) / s, (m02 - m20) / s);
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            (X, Y, Z, W) = ((m02 + m20) / s, (m12 + m21) / s, s / 4f, (m10 - m01) / s);
        }
    }

    public static Quaternion Identity => new(0f, 0f, 0f, 1f);

    public readonly float Dot(Quaternion with) => X * with.X + Y * with.Y + Z * with.Z + W * with.W;

    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z) && float.IsFinite(W);

    public readonly bool IsNormalized() => MathF.Abs(LengthSquared() - 1f) <= Mathf.Epsilon;

    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public readonly float LengthSquared() => Dot(this);

    public readonly Quaternion Normalized() => this / Length();

    // Spherical interpolation along the shorter way round; weight 0 gives this, 1 gives to.
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        // Godot's Slerp throws in debug builds when this or to is not normalized. This stub blends
        // them as given.
        float cos = Dot(to);
        if (cos < 0f)
        {
            cos = -cos;
            to = -to;
        }
        float fromShare, toShare;
        if (1f - cos > Mathf.Epsilon)
        {
            float angle = MathF.Acos(cos), sin = MathF.Sin(angle);
            fromShare = MathF.Sin((1f - weight) * angle) / sin;
            toShare = MathF.Sin(weight * angle) / sin;
        }
        else
        {
            // Nearly the same rotation: a straight blend is exact enough and avoids dividing by 0.
            fromShare = 1f - weight;
            toShare = weight;
        }
        return this * fromShare + to * toShare;
    }

    public static Quaternion operator *(Quaternion left, Quaternion right) => new(
        left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
        left.W * right.Y + left.Y * right.W + left.Z * right.X - left.X * right.Z,
        left.W * right.Z + left.Z * right.W + left.X * right.Y - left.Y * right.X,
        left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    public static Quaternion operator *(Quaternion left, float right) =>
        new(left.X * right, left.Y * right, left.Z * right, left.W * right);
    public static Quaternion operator /(Quaternion left, float right) => left * (1f / right);
    public static Quaternion operator +(Quaternion left, Quaternion right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z, left.W + right.W);
    public static Quaternion operator -(Quaternion quat) => new(-quat.X, -quat.Y, -quat.Z, -quat.W);

    public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
    public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Quaternion other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, " +
        $"{Z.ToString(CultureInfo.InvariantCulture)}, {W.ToString(CultureInfo.InvariantCulture)})";
}
