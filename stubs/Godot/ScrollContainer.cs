namespace Godot;

public partial class ScrollContainer : Control
{
    public enum ScrollMode : long
    {
        Disabled = 0,
    }

    public ScrollContainer() { }
    public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; }
}
