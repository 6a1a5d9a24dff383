// The engine's stand-in (see stubs/README.md): a 3D world a viewport can own; nothing is kept in it.
namespace Godot;

public partial class World3D : Resource
{
    public World3D() { }
}
