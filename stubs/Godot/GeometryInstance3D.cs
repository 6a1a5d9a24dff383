namespace Godot;

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long
    {
        Off = 0,
    }

    public GeometryInstance3D.ShadowCastingSetting CastShadow { get; set; }
    public Aabb CustomAabb { get; set; }
    public float ExtraCullMargin { get; set; }
    public bool IgnoreOcclusionCulling { get; set; }
    public Material MaterialOverlay { get; set; }
    public Material MaterialOverride { get; set; }
    public void SetInstanceShaderParameter(StringName @name, Variant @value) { }
    public float Transparency { get; set; }
    public GeometryInstance3D() { }
}
