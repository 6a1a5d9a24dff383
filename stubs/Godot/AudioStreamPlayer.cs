namespace Godot;

public partial class AudioStreamPlayer : Node
{
    public AudioStreamPlayer() { }
    public StringName Bus { get; set; }
    public float GetPlaybackPosition() => default!;
    public AudioStreamPlayback GetStreamPlayback() => default!;
    public void Play(float @fromPosition = 0f) { }
    public bool Playing { get; set; }
    public void Stop() { }
    public AudioStream Stream { get; set; }
    public bool StreamPaused { get; set; }
    public float VolumeDb { get; set; }
}
