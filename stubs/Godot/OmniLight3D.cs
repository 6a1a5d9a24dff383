namespace Godot;

public partial class OmniLight3D : Light3D
{
    public OmniLight3D() { }
    public float OmniAttenuation { get; set; }
    public float OmniRange { get; set; }
}
