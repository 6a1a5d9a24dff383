// The engine's stand-in (see stubs/README.md): a viewport: its visible rectangle, a texture that
// stands for its picture (nothing is rendered), and marking input as handled.
namespace Godot;

public partial class Viewport : Node
{
    private ViewportTexture? _texture;

    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture();

    /// <summary>The area the viewport shows, from (0, 0): the window's size for the root.</summary>
    public Rect2 GetVisibleRect() => new(new Vector2(0, 0), VisibleSize());

    private protected virtual Vector2 VisibleSize()
    {
        Vector2I size = DisplayServer.WindowGetSize();
        return new Vector2(size.X, size.Y);
    }

    public bool OwnWorld3D { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public bool TransparentBg { get; set; }
    public bool UseHdr2D { get; set; }
    public World3D World3D { get; set; }

    /// <summary>Stops the event being delivered further.</summary>
    public void SetInputAsHandled()
    {
        if (GetTree() is SceneTree tree) tree.InputHandled = true;
    }
}
