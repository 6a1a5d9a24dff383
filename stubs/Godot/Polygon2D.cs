// The engine's stand-in (see stubs/README.md): a filled 2D polygon; its points and colour are held.
namespace Godot;

public partial class Polygon2D : Node2D
{
    public Polygon2D() { }

    public Color Color { get; set; } = new(1f, 1f, 1f, 1f);
    public Vector2[] Polygon { get; set; } = [];
}
