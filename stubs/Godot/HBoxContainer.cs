// The engine's stand-in (see stubs/README.md): a row of controls (see BoxContainer).
namespace Godot;

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer() { }
}
