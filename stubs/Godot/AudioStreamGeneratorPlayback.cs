// The engine's stand-in (see stubs/README.md): the buffer a generator stream is fed through. With
// no device, pushed frames drain at the stream's rate in real time, so the free space answers as
// it would while playing.
using System.Diagnostics;

namespace Godot;

public partial class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    private readonly int _capacity;
    private readonly double _rate;
    private double _buffered;
    private long _drainedAt = Stopwatch.GetTimestamp();

    internal AudioStreamGeneratorPlayback(AudioStreamGenerator generator)
    {
        _rate = Math.Max(1f, generator.MixRate);
        _capacity = Math.Max(1, (int)(generator.MixRate * generator.BufferLength));
    }

    public bool CanPushBuffer(int @amount) => @amount <= GetFramesAvailable();

    public int GetFramesAvailable()
    {
        long now = Stopwatch.GetTimestamp();
        _buffered = Math.Max(0d, _buffered - Stopwatch.GetElapsedTime(_drainedAt, now).TotalSeconds * _rate);
        _drainedAt = now;
        return _capacity - (int)Math.Ceiling(_buffered);
    }

    // Refused, as a whole, when the frames do not fit.
    public bool PushBuffer(Vector2[] @frames)
    {
        if (!CanPushBuffer(@frames.Length)) return false;
        _buffered += @frames.Length;
        return true;
    }
}
