// The engine's stand-in (see stubs/README.md): a drawing layer; its controls take the viewport's
// size, and hiding it hides them.
namespace Godot;

public partial class CanvasLayer : Node
{
    public CanvasLayer() { }

    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}
