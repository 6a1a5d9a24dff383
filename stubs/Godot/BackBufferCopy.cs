// The engine's stand-in (see stubs/README.md): a 2D node that would copy the screen for shaders to
// read; its mode is held.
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
