// The engine's stand-in (see stubs/README.md): a body that does not move; there is no physics.
namespace Godot;

public partial class StaticBody3D : Node3D
{
    public StaticBody3D() { }
}
