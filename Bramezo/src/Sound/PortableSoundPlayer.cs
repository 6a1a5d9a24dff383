using System.Buffers.Binary;
using System.Diagnostics;
using CalnoDex.Audio;

namespace Bramezo.Sound;

/// <summary>
/// Real-time playback of the driver's output through the host audio seam: each
/// <see cref="BramezoSoundDriver.StepBytes"/> is pushed as PCM.
/// </summary>
public sealed class PortableSoundPlayer : IDisposable
{
    public float Latency { get; set; } = 0.1f;
    public string Bus { get; set; } = "Master";

    private IPcmAudioOutput _output;
    /// <summary>The sound whose driver <see cref="Fill"/> steps.</summary>
    public BramezoSound Sound { get; set; }

    /// <summary>Seconds spent inside <see cref="Fill"/>.</summary>
    public double DriverSeconds { get; private set; }
    /// <summary>Seconds of audio handed to the host.</summary>
    public double AudioSeconds { get; private set; }

    /// <summary>The pushed samples' summed squares since <see cref="ResetLevel"/>.</summary>
    public double LevelSquares { get; private set; }
    public long LevelSamples { get; private set; }

    public void ResetLevel()
    {
        LevelSquares = 0;
        LevelSamples = 0;
    }

    public double Rms => LevelSamples == 0 ? 0 : Math.Sqrt(LevelSquares / LevelSamples);

    public void Start(IAudioHost audio)
    {
        // Disposes any earlier output, so a restart never leaves two open.
        Stop();
        _output = audio.CreatePcmOutput(44100, Latency, Bus);
        Fill();
    }

    public void Stop()
    {
        _output?.Dispose();
        _output = null;
    }

    /// <summary>Steps the driver while the host's buffer has room for a step.</summary>
    public void Fill()
    {
        if (Sound == null || _output == null) return;
        long stepped = Stopwatch.GetTimestamp();
        while (_output.FramesAvailable >= 184)
        {
            byte[] step = Sound.Driver.StepBytes();
            // Each frame is four bytes: a little-endian 16-bit left sample, then the right one.
            int frames = step.Length / 4;
            for (int f = 0; f < frames; f++)
            {
                // Dividing by 32768 maps samples into -1 to just under 1; -16384 becomes -0.5.
                float l = BinaryPrimitives.ReadInt16LittleEndian(step.AsSpan(f * 4)) / 32768f;
                float r = BinaryPrimitives.ReadInt16LittleEndian(step.AsSpan(f * 4 + 2)) / 32768f;
                LevelSquares += l * l + r * r;
            }
            // Both channels count, so Rms averages over samples, not frames: 100 frames add 200.
            LevelSamples += frames * 2;
            _output.PushFrames(step);
            // This must match the 44100 rate passed to CreatePcmOutput; 441 frames add 0.01 s.
            AudioSeconds += frames / 44100d;
        }
        DriverSeconds += Stopwatch.GetElapsedTime(stepped).TotalSeconds;
    }

    public void Dispose() => Stop();
}
