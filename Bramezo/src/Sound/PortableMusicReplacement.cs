/*
 * Streams a replacement Ogg track under one host id, and that id carries the music both while it
 * plays and while it is paused on hold. The _playing and _held flags decide which calls may touch
 * it. Fade only records a fade, and Process applies it each frame, turning each linear volume into
 * decibels for the host.
 */
using CalnoDex.Audio;

namespace Bramezo.Sound;

/// <summary>
/// Rehost music replacement: a replacement entry plays as a native Ogg stream
/// when one exists for the music id. Lifecycle follows Start → Hold → Resume
/// → Stop; volume changes run as a timed linear fade.
/// </summary>
public sealed class PortableMusicReplacement : IMusicReplacement
{
    private const string ActiveId = "bramezo_bgm_active";
    private const string HeldId = "bramezo_bgm_held";
    private readonly IAudioHost _audio;
    private readonly Func<int, string?> _sourcePath; // entry id -> ogg path or null
    private readonly Action<string>? _log;
    private bool _playing;
    private bool _held;
    private float _fadeDuration;
    private float _fadeElapsed;
    private float _volume = 1f;
    private float _fadeFrom = 1f;
    private float _fadeTo = 1f;

    public PortableMusicReplacement(IAudioHost audio, Func<int, string?> sourcePath,
        Action<string>? log = null)
    {
        _audio = audio;
        _sourcePath = sourcePath;
        _log = log;
    }

    public bool Has(int music) => _sourcePath(music) is not null;

    public void Start(int music, float volume)
    {
        // Stopping the active stream and any held one first leaves a single stream alive, and
        // zeroing the fade keeps an old fade from touching the new track.
        Stop();
        CloseHeld();
        string path = _sourcePath(music)
            ?? throw new InvalidOperationException($"Music {music} lost its replacement.");
        _volume = Math.Clamp(volume, 0f, 1f);
        _fadeDuration = 0;
        _audio.PlayOgg(ActiveId, path, LinearToDb(_volume));
        _playing = true;
        _log?.Invoke($"BRAMEZO_MUSIC replaced music={music} by={path}");
    }

    public void Stop() { _fadeDuration = 0; if (_playing) { _audio.Stop(ActiveId); _playing = false; } }
    public void Hold()
    {
        CloseHeld();
        _fadeDuration = 0;
        if (_playing) { _audio.SetPaused(ActiveId, true); _held = true; _playing = false; }
    }

    public void Resume(float seconds)
    {
        // Resume only acts on a held stream, and it always fades from silence up to full volume,
        // not back to the volume the stream had when held.
        if (!_held) return;
        _held = false;
        _playing = true;
        _volume = 0;
        _audio.SetVolumeDb(ActiveId, LinearToDb(0));
        _audio.SetPaused(ActiveId, false);
        Fade(1, seconds);
    }

    public void CloseHeld()
    {
        if (_held) { _audio.Stop(ActiveId); _held = false; }
    }

    public void Fade(float volume, float seconds)
    {
        // Fades are ignored while nothing plays, including while the stream is held. A duration of
        // zero or less sets the target at once.
        if (!_playing) return;
        float target = Math.Clamp(volume, 0f, 1f);
        if (seconds <= 0)
        {
            _fadeDuration = 0;
            _volume = target;
            _audio.SetVolumeDb(ActiveId, LinearToDb(_volume));
            return;
        }
        _fadeFrom = _volume;
        _fadeTo = target;
        _fadeDuration = seconds;
        _fadeElapsed = 0;
    }

    public void Process(double delta)
    {
        if (!_playing || _fadeDuration <= 0) return;
        _fadeElapsed += (float)delta;
        // Example: a fade from 0.2 to 1 over 2 seconds has t = 0.25 and volume 0.4 after 0.5
        // seconds; once t reaches 1 the fade ends.
        float t = Math.Clamp(_fadeElapsed / _fadeDuration, 0f, 1f);
        _volume = _fadeFrom + (_fadeTo - _fadeFrom) * t;
        _audio.SetVolumeDb(ActiveId, LinearToDb(_volume));
        if (t >= 1f) _fadeDuration = 0;
    }

    /// <summary>
    /// Example: 0.5 gives about −6 dB and 1 gives 0 dB; anything at or below 0.0001 is floored at
    /// −80 dB, so Log10 never reaches negative infinity at zero.
    /// </summary>
    private static float LinearToDb(float linear) =>
        linear <= 0.0001f ? -80f : 20f * MathF.Log10(linear);
}
