// The engine's stand-in (see stubs/README.md): the settings of a light; they are held and nothing
// is lit.
namespace Godot;

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new(1f, 1f, 1f, 1f);
    public uint LightCullMask { get; set; } = uint.MaxValue;
    public float LightEnergy { get; set; } = 1f;
    public float LightSpecular { get; set; } = 0.5f;
    public bool ShadowEnabled { get; set; }
}
