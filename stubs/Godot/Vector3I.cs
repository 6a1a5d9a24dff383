namespace Godot;

public partial struct Vector3I
{
    public static Vector3I operator +(Vector3I @left, Vector3I @right) => default!;
    public static Vector3I operator -(Vector3I @left, Vector3I @right) => default!;
    public static Vector3I operator -(Vector3I @vec) => default!;
    public static Vector3I operator *(Vector3I @vec, int @scale) => default!;
    public static Vector3I operator *(int @scale, Vector3I @vec) => default!;
    public static Vector3I operator *(Vector3I @left, Vector3I @right) => default!;
    public static Vector3I operator /(Vector3I @vec, int @divisor) => default!;
    public static Vector3I operator /(Vector3I @vec, Vector3I @divisorv) => default!;
    public static Vector3I operator %(Vector3I @vec, int @divisor) => default!;
    public static Vector3I operator %(Vector3I @vec, Vector3I @divisorv) => default!;
    public static bool operator ==(Vector3I @left, Vector3I @right) => default!;
    public static bool operator !=(Vector3I @left, Vector3I @right) => default!;
    public static bool operator <(Vector3I @left, Vector3I @right) => default!;
    public static bool operator >(Vector3I @left, Vector3I @right) => default!;
    public static bool operator <=(Vector3I @left, Vector3I @right) => default!;
    public static bool operator >=(Vector3I @left, Vector3I @right) => default!;
    public static implicit operator Vector3(Vector3I @value) => default!;
    public static explicit operator Vector3I(Vector3 @value) => default!;
}
