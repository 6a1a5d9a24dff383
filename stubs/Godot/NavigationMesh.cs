namespace Godot;

public partial class NavigationMesh : Resource
{
    public NavigationMesh() { }
    public void AddPolygon(int[] @polygon) { }
    public void AddPolygon(System.ReadOnlySpan<int> @polygon) { }
    public void SetVertices(Vector3[] @vertices) { }
    public void SetVertices(System.ReadOnlySpan<Vector3> @vertices) { }
}
