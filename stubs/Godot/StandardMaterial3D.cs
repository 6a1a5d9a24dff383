// The engine's stand-in (see stubs/README.md): the standard 3D material (see BaseMaterial3D).
namespace Godot;

public partial class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}
