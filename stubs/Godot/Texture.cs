// The engine's stand-in (see stubs/README.md): the base of textures.
namespace Godot;

public partial class Texture : Resource
{
    public Texture() { }
}
