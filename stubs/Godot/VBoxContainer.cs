// The engine's stand-in (see stubs/README.md): a column of controls (see BoxContainer).
namespace Godot;

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() { }
}
