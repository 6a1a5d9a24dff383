namespace Godot;

public partial struct Rect2I
{
    public Rect2I(int @x, int @y, int @width, int @height) { }
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public static bool operator ==(Rect2I @left, Rect2I @right) => default!;
    public static bool operator !=(Rect2I @left, Rect2I @right) => default!;
    public static implicit operator Rect2(Rect2I @value) => default!;
    public static explicit operator Rect2I(Rect2 @value) => default!;
}
