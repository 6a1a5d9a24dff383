namespace Godot;

public partial class Window : Viewport
{
    public bool Exclusive { get; set; }
    public void PopupCentered(Vector2I? @minsize = null) { }
    public void PopupCenteredRatio(float @ratio = 0.8f) { }
    public string Title { get; set; }
    public event System.Action VisibilityChanged;
    public bool Visible { get; set; }
    public Window() { }
}
