// The engine's stand-in (see stubs/README.md): an on/off switch, a toggle button.
namespace Godot;

public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}
