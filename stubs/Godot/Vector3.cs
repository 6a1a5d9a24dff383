// The engine's stand-in (see stubs/README.md): a 3D vector of floats with Godot's operations.
using System.Globalization;

namespace Godot;

// Right-handed: +Y is up, +X right and -Z forward.
public partial struct Vector3 : IEquatable<Vector3>
{
    public enum Axis : int
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 One => new(1f, 1f, 1f);
    public static Vector3 Up => new(0f, 1f, 0f);
    public static Vector3 Right => new(1f, 0f, 0f);
    public static Vector3 Forward => new(0f, 0f, -1f);
    public static Vector3 Back => new(0f, 0f, 1f);

    public float this[int index]
    {
        readonly get => index switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
        set
        {
            switch (index)
            {
                case 0: X = value; break;
                case 1: Y = value; break;
                case 2: Z = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public readonly Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));

    // The unsigned angle between the two vectors, in radians.
    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));

    public readonly Vector3 Clamp(Vector3 min, Vector3 max) =>
        new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y), Mathf.Clamp(Z, min.Z, max.Z));

    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);

    public readonly Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();

    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();

    public readonly float DistanceTo(Vector3 to) => (to - this).Length();

    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;

    public readonly bool IsEqualApprox(Vector3 other) =>
        Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

    public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);

    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;

    public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;

    // Shortened to length when longer; shorter vectors are kept.
    public readonly Vector3 LimitLength(float length = 1f)
    {
        float current = Length();
        return current > 0f && length < current ? this / current * length : this;
    }

    public readonly Vector3 Max(Vector3 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y), MathF.Max(Z, with.Z));

    public readonly Vector3 Min(Vector3 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y), MathF.Min(Z, with.Z));

    // The zero vector stays zero.
    public readonly Vector3 Normalized()
    {
        float lengthSquared = LengthSquared();
        return lengthSquared == 0f ? this : this / MathF.Sqrt(lengthSquared);
    }

    // Turned by angle radians about axis (a unit vector): counter-clockwise seen from the axis's tip.
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    public readonly Vector3 Round() => new(Mathf.Round(X), Mathf.Round(Y), Mathf.Round(Z));

    // This vector less its part along normal (a unit vector).
    public readonly Vector3 Slide(Vector3 normal) => this - normal * Dot(normal);

    public readonly Vector3 Snapped(Vector3 step) =>
        new(Mathf.Snapped(X, step.X), Mathf.Snapped(Y, step.Y), Mathf.Snapped(Z, step.Z));

    public static Vector3 operator +(Vector3 left, Vector3 right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) =>
        new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(Vector3 left, Vector3 right) =>
        new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);

    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, " +
        $"{Z.ToString(CultureInfo.InvariantCulture)})";
}
