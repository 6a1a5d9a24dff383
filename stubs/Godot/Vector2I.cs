namespace Godot;

public partial struct Vector2I
{
    public Vector2I(int @x, int @y) { }
    public static Vector2I operator +(Vector2I @left, Vector2I @right) => default!;
    public static Vector2I operator /(Vector2I @vec, int @divisor) => default!;
    public static Vector2I operator /(Vector2I @vec, Vector2I @divisorv) => default!;
    public static bool operator ==(Vector2I @left, Vector2I @right) => default!;
    public static bool operator !=(Vector2I @left, Vector2I @right) => default!;
    public static Vector2I operator -(Vector2I @left, Vector2I @right) => default!;
    public int X;
    public int Y;
    public static Vector2I Zero { get; private set; } = default!;
    public static Vector2I operator -(Vector2I @vec) => default!;
    public static Vector2I operator *(Vector2I @vec, int @scale) => default!;
    public static Vector2I operator *(int @scale, Vector2I @vec) => default!;
    public static Vector2I operator *(Vector2I @left, Vector2I @right) => default!;
    public static Vector2I operator %(Vector2I @vec, int @divisor) => default!;
    public static Vector2I operator %(Vector2I @vec, Vector2I @divisorv) => default!;
    public static bool operator <(Vector2I @left, Vector2I @right) => default!;
    public static bool operator >(Vector2I @left, Vector2I @right) => default!;
    public static bool operator <=(Vector2I @left, Vector2I @right) => default!;
    public static bool operator >=(Vector2I @left, Vector2I @right) => default!;
    public static implicit operator Vector2(Vector2I @value) => default!;
    public static explicit operator Vector2I(Vector2 @value) => default!;
}
