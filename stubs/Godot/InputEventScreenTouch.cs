// The engine's stand-in (see stubs/README.md): a finger touching or leaving the screen.
namespace Godot;

public partial class InputEventScreenTouch : InputEvent
{
    public InputEventScreenTouch() { }

    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
}
