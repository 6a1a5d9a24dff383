namespace Godot;

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }
    public Shape3D Shape { get; set; }
}
