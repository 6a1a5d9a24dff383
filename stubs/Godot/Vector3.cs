namespace Godot;

public partial struct Vector3
{
    public enum Axis : int
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    public Vector3(float @x, float @y, float @z) { }
    public Vector3 Abs() => default!;
    public float AngleTo(Vector3 @to) => default!;
    public static Vector3 Back { get; private set; } = default!;
    public Vector3 Clamp(Vector3 @min, Vector3 @max) => default!;
    public Vector3 Clamp(float @min, float @max) => default!;
    public Vector3 Cross(Vector3 @with) => default!;
    public Vector3 DirectionTo(Vector3 @to) => default!;
    public float DistanceSquaredTo(Vector3 @to) => default!;
    public float DistanceTo(Vector3 @to) => default!;
    public float Dot(Vector3 @with) => default!;
    public static Vector3 Forward { get; private set; } = default!;
    public bool IsEqualApprox(Vector3 @other) => default!;
    public bool IsFinite() => default!;
    public bool IsZeroApprox() => default!;
    public float Length() => default!;
    public float LengthSquared() => default!;
    public Vector3 Lerp(Vector3 @to, float @weight) => default!;
    public Vector3 LimitLength(float @length = 1f) => default!;
    public Vector3 Max(Vector3 @with) => default!;
    public Vector3 Max(float @with) => default!;
    public Vector3 Normalized() => default!;
    public static Vector3 One { get; private set; } = default!;
    public static Vector3 operator +(Vector3 @left, Vector3 @right) => default!;
    public static Vector3 operator /(Vector3 @vec, float @divisor) => default!;
    public static Vector3 operator /(Vector3 @vec, Vector3 @divisorv) => default!;
    public static bool operator ==(Vector3 @left, Vector3 @right) => default!;
    public static bool operator !=(Vector3 @left, Vector3 @right) => default!;
    public static Vector3 operator *(Vector3 @vec, float @scale) => default!;
    public static Vector3 operator *(float @scale, Vector3 @vec) => default!;
    public static Vector3 operator *(Vector3 @left, Vector3 @right) => default!;
    public static Vector3 operator -(Vector3 @left, Vector3 @right) => default!;
    public static Vector3 Right { get; private set; } = default!;
    public Vector3 Rotated(Vector3 @axis, float @angle) => default!;
    public Vector3 Round() => default!;
    public Vector3 Slide(Vector3 @normal) => default!;
    public Vector3 Snapped(Vector3 @step) => default!;
    public Vector3 Snapped(float @step) => default!;
    public float this[int @index] { get => default!; set { } }
    public static Vector3 Up { get; private set; } = default!;
    public float X;
    public float Y;
    public float Z;
    public static Vector3 Zero { get; private set; } = default!;
    public static Vector3 operator -(Vector3 @vec) => default!;
    public static Vector3 operator %(Vector3 @vec, float @divisor) => default!;
    public static Vector3 operator %(Vector3 @vec, Vector3 @divisorv) => default!;
    public static bool operator <(Vector3 @left, Vector3 @right) => default!;
    public static bool operator >(Vector3 @left, Vector3 @right) => default!;
    public static bool operator <=(Vector3 @left, Vector3 @right) => default!;
    public static bool operator >=(Vector3 @left, Vector3 @right) => default!;
}
