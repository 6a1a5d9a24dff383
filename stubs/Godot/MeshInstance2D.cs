namespace Godot;

public partial class MeshInstance2D : Node2D
{
    public MeshInstance2D() { }
    public Mesh Mesh { get; set; }
}
