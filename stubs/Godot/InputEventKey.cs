namespace Godot;

public partial class InputEventKey : InputEvent
{
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public InputEventKey() { }
}
