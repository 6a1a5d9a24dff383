namespace Godot;

public partial class ColorRect : Control
{
    public ColorRect() { }
    public Color Color { get; set; }
}
