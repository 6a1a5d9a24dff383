namespace Godot;

public partial class InputEventScreenTouch : InputEvent
{
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }
    public InputEventScreenTouch() { }
}
