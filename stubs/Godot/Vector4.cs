namespace Godot;

public partial struct Vector4
{
    public Vector4(float @x, float @y, float @z, float @w) { }
    public static bool operator !=(Vector4 @left, Vector4 @right) => default!;
    public float W;
    public float X;
    public float Y;
    public float Z;
    public static Vector4 Zero { get; private set; } = default!;
    public static Vector4 operator +(Vector4 @left, Vector4 @right) => default!;
    public static Vector4 operator -(Vector4 @left, Vector4 @right) => default!;
    public static Vector4 operator -(Vector4 @vec) => default!;
    public static Vector4 operator *(Vector4 @vec, float @scale) => default!;
    public static Vector4 operator *(float @scale, Vector4 @vec) => default!;
    public static Vector4 operator *(Vector4 @left, Vector4 @right) => default!;
    public static Vector4 operator /(Vector4 @vec, float @divisor) => default!;
    public static Vector4 operator /(Vector4 @vec, Vector4 @divisorv) => default!;
    public static Vector4 operator %(Vector4 @vec, float @divisor) => default!;
    public static Vector4 operator %(Vector4 @vec, Vector4 @divisorv) => default!;
    public static bool operator ==(Vector4 @left, Vector4 @right) => default!;
    public static bool operator <(Vector4 @left, Vector4 @right) => default!;
    public static bool operator >(Vector4 @left, Vector4 @right) => default!;
    public static bool operator <=(Vector4 @left, Vector4 @right) => default!;
    public static bool operator >=(Vector4 @left, Vector4 @right) => default!;
}
