// The engine's stand-in (see stubs/README.md): a navigation mesh; there is no navigation server,
// so its vertices and polygons are accepted and dropped.
namespace Godot;

public partial class NavigationMesh : Resource
{
    public NavigationMesh() { }

    public void AddPolygon(int[] @polygon) { }

    public void SetVertices(Vector3[] @vertices) { }
}
