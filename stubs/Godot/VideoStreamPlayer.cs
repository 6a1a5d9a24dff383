// The engine's stand-in (see stubs/README.md): there is no video decoder, so a video that is
// played ends at once: IsPlaying stays false and Finished is raised on the next frame (unless it
// was stopped first), as at the end of a video.
namespace Godot;

public partial class VideoStreamPlayer : Control
{
    private bool _ending;

    public VideoStreamPlayer() { }

    public bool Expand { get; set; }

    public event System.Action Finished;

    public bool IsPlaying() => false;

    public bool Paused { get; set; }

    public void Play() => _ending = Stream is not null;

    public void Stop() => _ending = false;

    public VideoStream Stream { get; set; }

    public double StreamPosition { get; set; }

    public override void _Process(double @delta)
    {
        if (!_ending) return;
        _ending = false;
        Finished?.Invoke();
    }
}
