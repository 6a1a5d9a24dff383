// The engine's stand-in (see stubs/README.md): drawing settings of a visual node; they are held,
// and per-instance shader values are accepted and dropped.
namespace Godot;

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long
    {
        Off = 0,
    }

    public GeometryInstance3D() { }

    public GeometryInstance3D.ShadowCastingSetting CastShadow { get; set; }
    public Aabb CustomAabb { get; set; }
    public float ExtraCullMargin { get; set; }
    public bool IgnoreOcclusionCulling { get; set; }
    public Material MaterialOverlay { get; set; }
    public Material MaterialOverride { get; set; }
    public void SetInstanceShaderParameter(StringName @name, Variant @value) { }
    public float Transparency { get; set; }
}
