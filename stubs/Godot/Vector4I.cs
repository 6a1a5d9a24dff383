namespace Godot;

public partial struct Vector4I
{
    public static Vector4I operator +(Vector4I @left, Vector4I @right) => default!;
    public static Vector4I operator -(Vector4I @left, Vector4I @right) => default!;
    public static Vector4I operator -(Vector4I @vec) => default!;
    public static Vector4I operator *(Vector4I @vec, int @scale) => default!;
    public static Vector4I operator *(int @scale, Vector4I @vec) => default!;
    public static Vector4I operator *(Vector4I @left, Vector4I @right) => default!;
    public static Vector4I operator /(Vector4I @vec, int @divisor) => default!;
    public static Vector4I operator /(Vector4I @vec, Vector4I @divisorv) => default!;
    public static Vector4I operator %(Vector4I @vec, int @divisor) => default!;
    public static Vector4I operator %(Vector4I @vec, Vector4I @divisorv) => default!;
    public static bool operator ==(Vector4I @left, Vector4I @right) => default!;
    public static bool operator !=(Vector4I @left, Vector4I @right) => default!;
    public static bool operator <(Vector4I @left, Vector4I @right) => default!;
    public static bool operator >(Vector4I @left, Vector4I @right) => default!;
    public static bool operator <=(Vector4I @left, Vector4I @right) => default!;
    public static bool operator >=(Vector4I @left, Vector4I @right) => default!;
    public static implicit operator Vector4(Vector4I @value) => default!;
    public static explicit operator Vector4I(Vector4 @value) => default!;
}
