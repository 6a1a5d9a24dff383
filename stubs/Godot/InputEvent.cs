// The engine's stand-in (see stubs/README.md): an input event; whether it is an action's press is
// answered through the InputMap.
namespace Godot;

public partial class InputEvent : Resource
{
    public bool IsPressed() => this switch
    {
        InputEventKey key => key.Pressed,
        InputEventJoypadButton button => button.Pressed,
        InputEventScreenTouch touch => touch.Pressed,
        InputEventJoypadMotion motion => Math.Abs(motion.AxisValue) >= 0.5f,
        _ => false,
    };

    public bool IsEcho() => this is InputEventKey { Echo: true };

    /// <summary>True when the event presses the action (an echo only when allowed).</summary>
    public bool IsActionPressed(StringName @action, bool @allowEcho = false, bool @exactMatch = false) =>
        InputMap.Matches(@action, this, out bool pressed, out _) && pressed && (@allowEcho || !IsEcho());

    /// <summary>How the settings show a binding: "S", "Escape", "Joypad Button 2".</summary>
    public string AsText() => this switch
    {
        InputEventKey key => key.Keycode != 0 ? InputEventKey.KeyName(key.Keycode)
            : InputEventKey.KeyName(key.PhysicalKeycode) + " (Physical)",
        InputEventJoypadButton button => $"Joypad Button {(long)button.ButtonIndex}",
        InputEventJoypadMotion motion => $"Joypad Motion on Axis {motion.Axis} with Value {motion.AxisValue:0.00}",
        InputEventScreenTouch touch => $"Screen Touch at ({touch.Position.X}, {touch.Position.Y})",
        _ => "",
    };
}
