// The engine's stand-in (see stubs/README.md): an offscreen viewport of a set size; its update mode
// is kept (nothing is rendered).
namespace Godot;

public partial class SubViewport : Viewport
{
    public enum UpdateMode : long
    {
        Disabled = 0,
        Always = 4,
    }

    public SubViewport() { }

    public SubViewport.UpdateMode RenderTargetUpdateMode { get; set; } = (SubViewport.UpdateMode)2; // WhenVisible
    public Vector2I Size { get; set; } = new(512, 512);

    private protected override Vector2 VisibleSize() => new(Size.X, Size.Y);
}
