namespace Godot;

public partial class GltfState : Resource
{
    public GltfState() { }
}
