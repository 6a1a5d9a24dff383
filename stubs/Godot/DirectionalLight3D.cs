// The engine's stand-in (see stubs/README.md): a light from one direction (see Light3D).
namespace Godot;

public partial class DirectionalLight3D : Light3D
{
    public DirectionalLight3D() { }
}
