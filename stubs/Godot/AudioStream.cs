namespace Godot;

public partial class AudioStream : Resource
{
    public AudioStream() { }
}
