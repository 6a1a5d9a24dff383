// The engine's stand-in (see stubs/README.md): a stream fed by the program through its playback;
// its buffer holds MixRate × BufferLength frames.
namespace Godot;

public partial class AudioStreamGenerator : AudioStream
{
    public AudioStreamGenerator() { }

    public float BufferLength { get; set; } = 0.5f;
    public float MixRate { get; set; } = 44100f;
}
