namespace Godot;

public partial class VideoStreamPlayer : Control
{
    public VideoStreamPlayer() { }
    public bool Expand { get; set; }
    public event System.Action Finished;
    public bool IsPlaying() => default!;
    public bool Paused { get; set; }
    public void Play() { }
    public void Stop() { }
    public VideoStream Stream { get; set; }
    public double StreamPosition { get; set; }
}
