namespace Godot;

public partial class TabContainer : Control
{
    public TabContainer() { }
    public int CurrentTab { get; set; }
}
