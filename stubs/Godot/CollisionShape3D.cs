// The engine's stand-in (see stubs/README.md): a node giving its body a shape; the shape is held
// (there is no physics).
namespace Godot;

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }

    public Shape3D Shape { get; set; }
}
