// The engine's stand-in (see stubs/README.md): fits each child, centred, at the container's ratio
// (width / height) within its rectangle.
namespace Godot;

public partial class AspectRatioContainer : Control
{
    public enum StretchModeEnum : long
    {
        Fit = 2,
    }

    public AspectRatioContainer() { }

    public float Ratio { get; set; } = 1f;
    public AspectRatioContainer.StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Fit;

    private protected override Rect2? PlaceChild(Control child)
    {
        Vector2 size = Size;
        float width = size.X, height = size.Y;
        if (Ratio > 0 && height > 0)
        {
            if (width / height > Ratio) width = height * Ratio;
            else height = width / Ratio;
        }
        return new Rect2((size.X - width) / 2, (size.Y - height) / 2, width, height);
    }
}
