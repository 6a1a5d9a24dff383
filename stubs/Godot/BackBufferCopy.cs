namespace Godot;

public partial class BackBufferCopy : Node2D
{
    public enum CopyModeEnum : long
    {
        Disabled = 0,
        Viewport = 2,
    }

    public BackBufferCopy() { }
    public BackBufferCopy.CopyModeEnum CopyMode { get; set; }
}
