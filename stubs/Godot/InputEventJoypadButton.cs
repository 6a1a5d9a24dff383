namespace Godot;

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public InputEventJoypadButton() { }
}
