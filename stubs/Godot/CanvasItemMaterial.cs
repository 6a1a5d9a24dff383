// The engine's stand-in (see stubs/README.md): a 2D material; its blend mode is held.
namespace Godot;

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum : long
    {
        Mix = 0,
        Add = 1,
        Sub = 2,
    }

    public CanvasItemMaterial() { }

    public CanvasItemMaterial.BlendModeEnum BlendMode { get; set; }
}
