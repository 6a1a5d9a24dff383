namespace Godot;

public partial class PanelContainer : Control
{
    public PanelContainer() { }
}
