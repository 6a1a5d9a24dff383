namespace Godot;

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; }
    public uint LightCullMask { get; set; }
    public float LightEnergy { get; set; }
    public float LightSpecular { get; set; }
    public bool ShadowEnabled { get; set; }
}
