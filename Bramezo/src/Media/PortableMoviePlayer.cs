using CalnoDex.Audio;
using CalnoDex.Media;

namespace Bramezo.Media;

/// <summary>
/// Plays a STR movie in software: reads frames and audio off the sector
/// stream, decodes the MDEC frames through this namespace's own decoders,
/// and pushes the interleaved 16-bit PCM to an audio output.
/// </summary>
public sealed class PortableMoviePlayer : IDisposable
{
    /// <summary>
    /// Seconds of stream read ahead of the playback clock.
    /// </summary>
    const double ReadAhead = 0.3;
    readonly IAudioHost _audioHost;

    /// <summary>
    /// A null host is allowed; the movie then plays without an audio output.
    /// </summary>
    public PortableMoviePlayer(IAudioHost? audioHost = null) => _audioHost = audioHost!;

    public ICdVolume? CdVolume { get; set; }
    public string Bus { get; set; } = "Master";
    public float VolumeLinear { get; set; } = 1;
    /// <summary>The CD volume is faded in from silence and out to silence,
    /// so the cut into and out of the movie is not abrupt.</summary>
    bool _fadeIn, _fadeOut;

    public event Action? Finished;
    public bool Playing => _stream != null;
    public int CurrentFrame { get; private set; } = -1;
    public int FramesShown { get; private set; }
    public long AudioFramesPushed { get; private set; }

    StrStream? _stream;
    BramezoMovieSubtitles? _subtitles;
    readonly List<short> _audio = new();
    int _audioRead;
    readonly Queue<StrFrame> _frames = new();
    byte[] _planes = Array.Empty<byte>();
    byte[] _rgb = Array.Empty<byte>();
    IPcmAudioOutput? _audioOutput;
    byte[] _pcmScratch = Array.Empty<byte>();
    double _clock;
    public event Action<int, int, byte[]>? FramePresented;

    public void Play(byte[] rawSectors, BramezoMovieSubtitles? subtitles = null)
        => Play(new StrStream(rawSectors), subtitles);

    /// <summary>
    /// Play a movie from a sector stream; reading and decoding are paced to
    /// the playback clock.
    /// </summary>
    public void Play(StrStream stream, BramezoMovieSubtitles? subtitles = null)
    {
        Stop();
        CdVolume?.RampCdVolume(0, 0);
        _fadeIn = _fadeOut = true;
        _stream = stream;
        _subtitles = subtitles;
        _clock = 0;
        FramesShown = 0;
        AudioFramesPushed = 0;
        CurrentFrame = -1;
        _audio.Clear();
        _audioRead = 0;
        // Frames are read before the output is created so the first PushAudio has samples, and
        // Present follows so a picture appears at once.
        Fill();
        if (_stream.AudioRate != 0 && _audioHost != null)
        {
            _audioOutput = _audioHost.CreatePcmOutput(_stream.AudioRate, 1, Bus);
            StepCdVolume();
            PushAudio();
        }
        Present();
    }

    public void Stop()
    {
        if (_stream != null) CdVolume?.RampCdVolume(0, 0);
        _stream = null; _subtitles = null;
        _frames.Clear();
        _audioOutput?.Dispose(); _audioOutput = null;
    }

    public void Process(double delta)
    {
        if (_stream == null) return;
        _clock += delta;
        Fill();
        PushAudio();
        Present();
        StepCdVolume();
        // Position and Length advance 150 units per second of clock, so 0.3 s of read-ahead is 45
        // units. Playback ends only once the stream is drained, the queue is empty and the clock
        // has passed the length.
        if (_stream.Finished && _frames.Count == 0 && _clock * 150 >= _stream.Length)
        {
            Stop();
            Finished?.Invoke();
        }
    }

    /// <summary>Fade the CD volume in after the first frame and out near the
    /// last, and follow it with the movie output's own gain.</summary>
    void StepCdVolume()
    {
        if (_stream == null || CdVolume is not { } cd) return;
        // Fade-in waits until a frame after the first is on screen; fade-out starts 3 frames
        // before the last.
        if (_fadeIn && CurrentFrame > _stream.FirstFrame)
        {
            _fadeIn = false;
            cd.RampCdVolume(0x7fff, 40);
        }
        if (_fadeOut && CurrentFrame >= _stream.LastFrame - 3)
        {
            _fadeOut = false;
            cd.RampCdVolume(0, 40);
        }
        if (_audioOutput != null)
        {
            // For example, VolumeLinear 1 with CdVolume 0x4000 gives about 0.5, or -6 dB. Gains at
            // or below 0.0001 map to -80 dB instead of taking log10 of zero.
            var linear = VolumeLinear * Math.Clamp(cd.CdVolume, 0, 0x7fff) / 0x7fff;
            _audioOutput.SetVolumeDb(linear <= 0.0001f ? -80 : 20 * MathF.Log10(linear));
        }
    }

    /// <summary>Top up the frame queue a short way ahead of the picture, so
    /// the playback path never queues faster than is played.</summary>
    void Fill()
    {
        while (_stream is { Finished: false } s && s.Position < (_clock + ReadAhead) * 150)
            if (s.Next(_audio) is { } frame) _frames.Enqueue(frame);
    }

    void PushAudio()
    {
        if (_audioOutput == null) return;
        // _audio holds two shorts per frame, written as 4 bytes per frame.
        var frames = Math.Min(_audioOutput.FramesAvailable, (_audio.Count - _audioRead) / 2);
        if (frames <= 0) return;
        var bytes = frames * 4;
        if (_pcmScratch.Length < bytes) _pcmScratch = new byte[bytes];
        for (var i = 0; i < frames; i++)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(_pcmScratch.AsSpan(i * 4), _audio[_audioRead]);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(_pcmScratch.AsSpan(i * 4 + 2), _audio[_audioRead + 1]);
            _audioRead += 2;
        }
        _audioOutput.PushFrames(_pcmScratch.AsSpan(0, bytes));
        AudioFramesPushed += frames;
        // Consumed samples are compacted only after 2^20 shorts, so RemoveRange runs rarely.
        if (_audioRead > 1 << 20)
        {
            _audio.RemoveRange(0, _audioRead);
            _audioRead = 0;
        }
    }

    void Present()
    {
        // Every frame due by now; the last of them is what is on screen.
        StrFrame? frame = null;
        // Before any frame is shown, the first queued frame is taken whatever its time. Frames
        // overtaken by a later due frame are dropped without decoding.
        while (_frames.Count > 0 && (_frames.Peek().Time <= _clock || frame == null && CurrentFrame < 0))
            frame = _frames.Dequeue();
        if (frame == null) return;
        var width = frame.Width;
        var height = frame.Height;
        // 4:2:0 layout: luma plus two quarter-size chroma planes. For 320x240 that is 76800 +
        // 2·19200 = 115200 bytes.
        if (_planes.Length != width * height * 3 / 2)
        {
            _planes = new byte[width * height * 3 / 2];
            _rgb = new byte[width * height * 3];
        }
        Mdec.Decode(frame.Bitstream, width, height,
            _planes.AsSpan(0, width * height),
            _planes.AsSpan(width * height, width * height / 4),
            _planes.AsSpan(width * height * 5 / 4, width * height / 4));
        Mdec.ToRgb(
            _planes.AsSpan(0, width * height),
            _planes.AsSpan(width * height, width * height / 4),
            _planes.AsSpan(width * height * 5 / 4, width * height / 4),
            width, height, _rgb);
        _subtitles?.Composite(frame.Number, width, height, _rgb);
        CurrentFrame = frame.Number;
        FramesShown++;
        // Handlers receive the shared _rgb buffer, which the next presented frame overwrites.
        FramePresented?.Invoke(width, height, _rgb);
    }

    /// <summary>
    /// Wraps the current RGB buffer with the caller's sizes, not those of the last frame.
    /// </summary>
    public MoviePicture CurrentPicture(int w, int h) => new(w, h, _rgb);

    public void Dispose() => Stop();
}
