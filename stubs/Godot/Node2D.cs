// The engine's stand-in (see stubs/README.md): a 2D node with a position and scale.
namespace Godot;

public partial class Node2D : CanvasItem
{
    public Node2D() { }

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);

    private protected override (Vector2 Scale, Vector2 Origin) LocalPlacement() => (Scale, Position);
}
