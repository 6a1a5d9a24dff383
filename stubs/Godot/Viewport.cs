namespace Godot;

public partial class Viewport : Node
{
    public ViewportTexture GetTexture() => default!;
    public Rect2 GetVisibleRect() => default!;
    public bool OwnWorld3D { get; set; }
    public float Scaling3DScale { get; set; }
    public void SetInputAsHandled() { }
    public bool TransparentBg { get; set; }
    public bool UseHdr2D { get; set; }
    public World3D World3D { get; set; }
}
