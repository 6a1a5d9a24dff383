namespace Godot;

public partial class StyleBoxEmpty : StyleBox
{
    public StyleBoxEmpty() { }
}
