// The engine's stand-in (see stubs/README.md): plays a stream on a bus without making sound. The
// playback position runs in real time while playing and not paused; a stream of known length
// stops playing when the position reaches its end.
using System.Diagnostics;

namespace Godot;

public partial class AudioStreamPlayer : Node
{
    private AudioStream? _stream;
    private AudioStreamPlayback? _playback;
    private bool _active;
    private bool _paused;
    private double _position;
    private long _resumedAt;

    public AudioStreamPlayer() { }

    public StringName Bus { get; set; } = new("Master");

    public float GetPlaybackPosition() => (float)Position();

    // Exists from Play until Stop.
    public AudioStreamPlayback GetStreamPlayback() => _playback;

    public void Play(float @fromPosition = 0f)
    {
        if (_stream is null) return;
        _active = true;
        _position = Math.Max(0f, @fromPosition);
        _resumedAt = Stopwatch.GetTimestamp();
        _playback = _stream is AudioStreamGenerator generator ? new AudioStreamGeneratorPlayback(generator) : new AudioStreamPlayback();
    }

    public bool Playing
    {
        get => _active && Position() < (_stream?.Seconds ?? 0d);
        set
        {
            if (value) Play();
            else Stop();
        }
    }

    public void Stop()
    {
        _active = false;
        _position = 0d;
        _playback = null;
    }

    // A new stream stops the old one.
    public AudioStream Stream
    {
        get => _stream;
        set
        {
            Stop();
            _stream = value;
        }
    }

    // The position holds while paused.
    public bool StreamPaused
    {
        get => _paused;
        set
        {
            if (value == _paused) return;
            _position = Position();
            _resumedAt = Stopwatch.GetTimestamp();
            _paused = value;
        }
    }

    public float VolumeDb { get; set; }

    private double Position()
    {
        if (!_active) return 0d;
        double position = _paused ? _position : _position + Stopwatch.GetElapsedTime(_resumedAt).TotalSeconds;
        return Math.Min(position, _stream?.Seconds ?? 0d);
    }
}
