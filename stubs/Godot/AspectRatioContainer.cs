namespace Godot;

public partial class AspectRatioContainer : Control
{
    public enum StretchModeEnum : long
    {
        Fit = 2,
    }

    public AspectRatioContainer() { }
    public float Ratio { get; set; }
    public AspectRatioContainer.StretchModeEnum StretchMode { get; set; }
}
