// The engine's stand-in (see stubs/README.md): a panel that gives each child its whole rectangle.
namespace Godot;

public partial class PanelContainer : Control
{
    public PanelContainer() { }

    private protected override Rect2? PlaceChild(Control child) => Whole();
}
