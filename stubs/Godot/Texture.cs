namespace Godot;

public partial class Texture : Resource
{
    public Texture() { }
}
