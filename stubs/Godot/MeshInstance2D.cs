// The engine's stand-in (see stubs/README.md): a 2D node showing a mesh; the mesh is held.
namespace Godot;

public partial class MeshInstance2D : Node2D
{
    public MeshInstance2D() { }

    public Mesh Mesh { get; set; }
}
