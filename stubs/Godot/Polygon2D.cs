namespace Godot;

public partial class Polygon2D : Node2D
{
    public Polygon2D() { }
    public Color Color { get; set; }
    public Vector2[] Polygon { get; set; }
}
