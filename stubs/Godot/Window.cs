// The engine's stand-in (see stubs/README.md): a window. The root is the game's window; others are
// embedded windows (dialogs) that are shown with the Popup calls and take the input while shown.
namespace Godot;

public partial class Window : Viewport
{
    private bool _visible = true;
    private Vector2I _size = new(100, 100);

    public Window() { }

    public bool Exclusive { get; set; }
    public string Title { get; set; } = "";
    public event System.Action VisibilityChanged;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (GetTree() is SceneTree tree && this != tree.Root)
            {
                if (value) tree.WindowShown(this);
                else tree.WindowHidden(this);
            }
            VisibilityChanged?.Invoke();
        }
    }

    /// <summary>Windows that start hidden (dialogs) say so before they enter the tree.</summary>
    private protected void StartHidden() => _visible = false;

    /// <summary>Shows the window at least minsize big, in front of the others.</summary>
    public void PopupCentered(Vector2I? @minsize = null)
    {
        if (@minsize is Vector2I size) _size = new Vector2I(Math.Max(_size.X, size.X), Math.Max(_size.Y, size.Y));
        Popup();
    }

    /// <summary>Shows the window at the given part of the game window's size.</summary>
    public void PopupCenteredRatio(float @ratio = 0.8f)
    {
        Vector2I screen = DisplayServer.WindowGetSize();
        _size = new Vector2I((int)(screen.X * @ratio), (int)(screen.Y * @ratio));
        Popup();
    }

    private void Popup()
    {
        Visible = true;
        if (GetTree() is SceneTree tree) tree.WindowShown(this);
        OnPopup();
    }

    private protected virtual void OnPopup() { }

    private protected override Vector2 VisibleSize() =>
        GetTree() is SceneTree tree && this == tree.Root ? base.VisibleSize() : new Vector2(_size.X, _size.Y);
}
