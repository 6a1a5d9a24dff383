namespace Godot;

public partial class Panel : Control
{
    public Panel() { }
}
