// The engine's stand-in (see stubs/README.md): plays one animation at a time: Play, Pause, Stop
// and Seek set the playback; Advance (or each frame in Idle mode) moves it, sets the animated
// values and, at the end of a non-looping animation, stops and raises AnimationFinished.
// Cross-fades are not made; the new animation takes over at once.
namespace Godot;

public partial class AnimationPlayer : AnimationMixer
{
    private string _assigned = "";
    private bool _playing;
    private double _position;
    private float _customSpeed = 1f;

    public AnimationPlayer() { }

    // Changing it while playing plays the new animation.
    public string AssignedAnimation
    {
        get => _assigned;
        set
        {
            if (_playing) Play(value);
            else
            {
                _assigned = value ?? "";
                _position = 0d;
            }
        }
    }

    // Empty while nothing plays.
    public string CurrentAnimation
    {
        get => _playing ? _assigned : "";
        set
        {
            if (string.IsNullOrEmpty(value) || value == "[stop]") Stop();
            else Play(value);
        }
    }

    public double CurrentAnimationLength => Assigned?.Length ?? 0d;

    public double CurrentAnimationPosition => _position;

    public bool IsPlaying() => _playing;

    public void Pause() => _playing = false;

    // No name resumes the assigned animation. The same animation carries on from where it is,
    // unless it had run to its end; another one starts from its beginning (or end).
    public void Play(StringName @name = null, double @customBlend = -1d, float @customSpeed = 1f, bool @fromEnd = false)
    {
        string clip = @name is null || (string)@name == "" ? _assigned : (string)@name;
        if (GetAnimation(clip) is not { } animation) return;
        bool ended = animation.LoopMode == Animation.LoopModeEnum.None
            && (@customSpeed * SpeedScale >= 0f ? _position >= animation.Length : _position <= 0d);
        if (clip != _assigned || ended) _position = @fromEnd ? animation.Length : 0d;
        _assigned = clip;
        _customSpeed = @customSpeed;
        _playing = true;
    }

    public void Seek(double @seconds, bool @update)
    {
        if (Assigned is not { } animation) return;
        _position = Math.Clamp(@seconds, 0d, animation.Length);
        if (@update) Apply(animation, _position);
    }

    public float SpeedScale { get; set; } = 1f;

    // Without keepState the values of the animation's start are set again.
    public void Stop(bool @keepState = false)
    {
        _playing = false;
        _position = 0d;
        _customSpeed = 1f;
        if (!@keepState && Assigned is { } animation) Apply(animation, 0d);
    }

    private Animation? Assigned => _assigned == "" ? null : GetAnimation(_assigned);

    private protected override void Step(double delta)
    {
        if (!_playing || Assigned is not { } animation) return;
        double speed = SpeedScale * _customSpeed, length = animation.Length;
        _position += delta * speed;
        bool finished = false;
        if (animation.LoopMode != Animation.LoopModeEnum.None && length > 0d)
        {
            _position %= length;
            if (_position < 0d) _position += length;
        }
        else if (speed >= 0d && _position >= length)
        {
            _position = length;
            finished = true;
        }
        else if (speed < 0d && _position <= 0d)
        {
            _position = 0d;
            finished = true;
        }
        Apply(animation, _position);
        if (!finished) return;
        _playing = false;
        Finished(_assigned);
    }
}
