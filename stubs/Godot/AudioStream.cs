// The engine's stand-in (see stubs/README.md): the base of playable sounds; a stream knows how long
// it plays (without end unless a kind of stream says otherwise).
namespace Godot;

public partial class AudioStream : Resource
{
    public AudioStream() { }

    internal virtual double Seconds => double.PositiveInfinity;
}
