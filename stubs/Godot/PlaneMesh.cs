namespace Godot;

public partial class PlaneMesh : Mesh
{
    public PlaneMesh() { }
    public Vector2 Size { get; set; }
}
