namespace Godot;

public partial class ConcavePolygonShape3D : Shape3D
{
    public ConcavePolygonShape3D() { }
    public Vector3[] Data { get; set; }
}
