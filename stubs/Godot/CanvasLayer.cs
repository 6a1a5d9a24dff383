namespace Godot;

public partial class CanvasLayer : Node
{
    public CanvasLayer() { }
    public int Layer { get; set; }
    public bool Visible { get; set; }
}
