namespace Godot;

public partial class BoxContainer : Control
{
    public enum AlignmentMode : long
    {
        Center = 1,
    }

    public BoxContainer.AlignmentMode Alignment { get; set; }
    public BoxContainer() { }
}
