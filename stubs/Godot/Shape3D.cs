// The engine's stand-in (see stubs/README.md): the base of collision shapes.
namespace Godot;

public partial class Shape3D : Resource
{
}
