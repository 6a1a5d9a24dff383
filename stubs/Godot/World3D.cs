namespace Godot;

public partial class World3D : Resource
{
    public World3D() { }
}
