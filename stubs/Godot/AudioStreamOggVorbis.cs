namespace Godot;

public partial class AudioStreamOggVorbis : AudioStream
{
    public static AudioStreamOggVorbis LoadFromFile(string @path) => default!;
    public AudioStreamOggVorbis() { }
}
