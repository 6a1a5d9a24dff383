namespace Godot;

public partial class StaticBody3D : Node3D
{
    public StaticBody3D() { }
}
