namespace Godot;

public partial class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}
