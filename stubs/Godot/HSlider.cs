namespace Godot;

public partial class HSlider : Range
{
    public HSlider() { }
}
