namespace Godot;

public partial class DirectionalLight3D : Light3D
{
    public DirectionalLight3D() { }
}
