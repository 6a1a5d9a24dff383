namespace Godot;

public partial class CenterContainer : Control
{
    public CenterContainer() { }
}
