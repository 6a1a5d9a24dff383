// The engine's stand-in (see stubs/README.md): a joypad axis moving (project bindings name an axis
// and a direction).
namespace Godot;

public partial class InputEventJoypadMotion : InputEvent
{
    public InputEventJoypadMotion() { }

    internal long Axis { get; set; }
    internal float AxisValue { get; set; }
}
