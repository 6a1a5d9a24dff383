// The engine's stand-in (see stubs/README.md): a row or column of controls; without a layout pass
// each child is given the container's whole rectangle.
namespace Godot;

public partial class BoxContainer : Control
{
    public enum AlignmentMode : long
    {
        Center = 1,
    }

    public BoxContainer() { }

    public BoxContainer.AlignmentMode Alignment { get; set; }

    private protected override Rect2? PlaceChild(Control child) => Whole();
}
