namespace Godot;

public partial class Shape3D : Resource
{
}
