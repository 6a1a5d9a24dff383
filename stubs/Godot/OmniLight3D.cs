// The engine's stand-in (see stubs/README.md): a point light (see Light3D); its reach is held.
namespace Godot;

public partial class OmniLight3D : Light3D
{
    public OmniLight3D() { }

    public float OmniAttenuation { get; set; } = 1f;
    public float OmniRange { get; set; } = 5f;
}
