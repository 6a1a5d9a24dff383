namespace Bramezo.Sound;

/// <summary>
/// The music-substitution driver. Absence = original stream,
/// everywhere; every implementation method is a no-op when
/// <see cref="Has"/> is false, so callers invoke these unconditionally.
/// </summary>
public interface IMusicReplacement
{
    /// <summary>True only when an external track for this
    /// music id is present.</summary>
    bool Has(int music);

    /// <summary>Begin the external track at its restart position, using the
    /// declared per-track loop semantics. Clears any held flag and the seek
    /// request.</summary>
    void Start(int music, float volume);

    /// <summary>Held close: keep the decoder alive/silent without
    /// telling the listener.</summary>
    void Stop();

    /// <summary>Set the held flag without closing.</summary>
    void Hold();

    /// <summary>Clear held, enable the player, arm the resume resample and
    /// continue the decoder.</summary>
    void Resume(float seconds);

    /// <summary>Close retained while held, without touching the listener:
    /// held flag set, volume zeroed, seek request cleared, player
    /// disabled.</summary>
    void CloseHeld();

    /// <summary>Fade toward an explicit linear volume over the given
    /// seconds, stopping the decoder when the committed volume reaches
    /// zero.</summary>
    void Fade(float volume, float seconds);
}
