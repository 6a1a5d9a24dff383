namespace Godot;

public partial class AudioStreamPlayback : GodotObject
{
    public AudioStreamPlayback() { }
}
