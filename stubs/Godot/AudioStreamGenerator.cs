namespace Godot;

public partial class AudioStreamGenerator : AudioStream
{
    public AudioStreamGenerator() { }
    public float BufferLength { get; set; }
    public float MixRate { get; set; }
}
