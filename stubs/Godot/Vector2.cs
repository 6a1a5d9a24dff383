namespace Godot;

public partial struct Vector2
{
    public Vector2(float @x, float @y) { }
    public float DistanceTo(Vector2 @to) => default!;
    public float Dot(Vector2 @with) => default!;
    public static Vector2 Inf { get; private set; } = default!;
    public bool IsFinite() => default!;
    public bool IsZeroApprox() => default!;
    public float Length() => default!;
    public float LengthSquared() => default!;
    public Vector2 Lerp(Vector2 @to, float @weight) => default!;
    public Vector2 LimitLength(float @length = 1f) => default!;
    public Vector2 Max(Vector2 @with) => default!;
    public Vector2 Max(float @with) => default!;
    public Vector2 Min(Vector2 @with) => default!;
    public Vector2 Min(float @with) => default!;
    public Vector2 Normalized() => default!;
    public static Vector2 One { get; private set; } = default!;
    public static Vector2 operator +(Vector2 @left, Vector2 @right) => default!;
    public static Vector2 operator /(Vector2 @vec, float @divisor) => default!;
    public static Vector2 operator /(Vector2 @vec, Vector2 @divisorv) => default!;
    public static bool operator ==(Vector2 @left, Vector2 @right) => default!;
    public static bool operator !=(Vector2 @left, Vector2 @right) => default!;
    public static Vector2 operator *(Vector2 @vec, float @scale) => default!;
    public static Vector2 operator *(float @scale, Vector2 @vec) => default!;
    public static Vector2 operator *(Vector2 @left, Vector2 @right) => default!;
    public static Vector2 operator -(Vector2 @left, Vector2 @right) => default!;
    public Vector2 PosMod(float @mod) => default!;
    public Vector2 PosMod(Vector2 @modv) => default!;
    public float X;
    public float Y;
    public static Vector2 Zero { get; private set; } = default!;
    public static Vector2 operator -(Vector2 @vec) => default!;
    public static Vector2 operator %(Vector2 @vec, float @divisor) => default!;
    public static Vector2 operator %(Vector2 @vec, Vector2 @divisorv) => default!;
    public static bool operator <(Vector2 @left, Vector2 @right) => default!;
    public static bool operator >(Vector2 @left, Vector2 @right) => default!;
    public static bool operator <=(Vector2 @left, Vector2 @right) => default!;
    public static bool operator >=(Vector2 @left, Vector2 @right) => default!;
}
