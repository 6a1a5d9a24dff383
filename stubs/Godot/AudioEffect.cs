// The engine's stand-in (see stubs/README.md): the base of bus effects; nothing is processed.
namespace Godot;

public partial class AudioEffect : Resource
{
    public AudioEffect() { }
}
