// The engine's stand-in (see stubs/README.md): a shape made of triangles; its faces are held.
namespace Godot;

public partial class ConcavePolygonShape3D : Shape3D
{
    public ConcavePolygonShape3D() { }

    public Vector3[] Data { get; set; } = [];
}
