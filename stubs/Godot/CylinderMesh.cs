namespace Godot;

public partial class CylinderMesh : Mesh
{
    public CylinderMesh() { }
    public float BottomRadius { get; set; }
    public float Height { get; set; }
    public int RadialSegments { get; set; }
    public float TopRadius { get; set; }
}
