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
