// The engine's stand-in (see stubs/README.md): a scrolling area; its child is given the whole
// rectangle and the scroll modes are kept.
namespace Godot;

public partial class ScrollContainer : Control
{
    public enum ScrollMode : long
    {
        Disabled = 0,
    }

    public ScrollContainer() { }

    public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; } = (ScrollContainer.ScrollMode)1; // Auto

    private protected override Rect2? PlaceChild(Control child) => Whole();
}
