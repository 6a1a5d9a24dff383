namespace Godot;

public partial class InputEventJoypadMotion : InputEvent
{
    public InputEventJoypadMotion() { }
}
