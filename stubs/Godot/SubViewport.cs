namespace Godot;

public partial class SubViewport : Viewport
{
    public enum UpdateMode : long
    {
        Disabled = 0,
        Always = 4,
    }

    public SubViewport() { }
    public SubViewport.UpdateMode RenderTargetUpdateMode { get; set; }
    public Vector2I Size { get; set; }
}
