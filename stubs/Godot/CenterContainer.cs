// The engine's stand-in (see stubs/README.md): centres each child at its minimum size.
namespace Godot;

public partial class CenterContainer : Control
{
    public CenterContainer() { }

    private protected override Rect2? PlaceChild(Control child)
    {
        Vector2 size = Size, min = child.CustomMinimumSize;
        return new Rect2((size.X - min.X) / 2, (size.Y - min.Y) / 2, min.X, min.Y);
    }
}
