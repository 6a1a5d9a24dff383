// The engine's stand-in (see stubs/README.md): a 2D vector of floats with Godot's operations.
using System.Globalization;

namespace Godot;

public partial struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);
    public static Vector2 Inf => new(float.PositiveInfinity, float.PositiveInfinity);

    public readonly float DistanceTo(Vector2 to) => (to - this).Length();

    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;

    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y);

    public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);

    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public readonly float LengthSquared() => X * X + Y * Y;

    public readonly Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;

    // Shortened to length when longer; shorter vectors are kept.
    public readonly Vector2 LimitLength(float length = 1f)
    {
        float current = Length();
        return current > 0f && length < current ? this / current * length : this;
    }

    public readonly Vector2 Max(Vector2 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y));

    public readonly Vector2 Min(Vector2 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y));

    // The zero vector stays zero.
    public readonly Vector2 Normalized()
    {
        float lengthSquared = LengthSquared();
        return lengthSquared == 0f ? this : this / MathF.Sqrt(lengthSquared);
    }

    public readonly Vector2 PosMod(Vector2 modv) => new(Mathf.PosMod(X, modv.X), Mathf.PosMod(Y, modv.Y));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);

    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}
