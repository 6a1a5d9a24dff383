// The engine's stand-in (see stubs/README.md): the playing state of a stream.
namespace Godot;

public partial class AudioStreamPlayback : GodotObject
{
    public AudioStreamPlayback() { }
}
