namespace Godot;

public partial struct Rect2
{
    public Rect2(Vector2 @position, Vector2 @size) { }
    public Rect2(float @x, float @y, float @width, float @height) { }
    public bool Encloses(Rect2 @b) => default!;
    public Vector2 End { get; set; }
    public bool HasPoint(Vector2 @point) => default!;
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public static bool operator ==(Rect2 @left, Rect2 @right) => default!;
    public static bool operator !=(Rect2 @left, Rect2 @right) => default!;
}
