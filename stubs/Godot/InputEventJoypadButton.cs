// The engine's stand-in (see stubs/README.md): a joypad button press or release.
namespace Godot;

public partial class InputEventJoypadButton : InputEvent
{
    public InputEventJoypadButton() { }

    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}
