namespace Bramezo.Field;

/// <summary>Field-script sound output: requests and observables
/// over the BIOS sound boundary.</summary>
public interface IFieldSound
{
    /// <summary>Non-blocking request over SsUtSeqPlay; ids
    /// outside <c>SsDefaultFileList</c> are inert.</summary>
    void PlaySound(int sound, int volume, int pan, int channel);

    /// <summary>Loop-play unless already playing, else stop.</summary>
    void PlayOrStopSound(int sound, int channel);

    /// <summary>SsSeqStop on the calculated 0-24 driver channel.</summary>
    void StopChannel(int driverChannel);

    /// <summary>Play a sound sequence number on an explicit driver
    /// channel.</summary>
    void PlayOnChannel(int sound, int driverChannel, int volume, int pan);

    /// <summary>Fade or latch one channel's volume to an arbitrary target
    /// level (0-127), immediately when <paramref name="ticks"/> is
    /// zero or fading when it is positive.</summary>
    void FadeChannel(int driverChannel, int volume, int ticks);

    /// <summary>Immediately set one channel's volume to
    /// 0-127. If a fade is active for the channel it is cancelled first.</summary>
    void SetChannelVolume(int driverChannel, int volume);

    /// <summary>Set one channel's stereo pan (0-127).</summary>
    void PanChannel(int driverChannel, int pan);

    /// <summary>Count of active tracks on the calculated 0-24 channel
    /// seats.</summary>
    int PlayingTracks();

    /// <summary>True while a non-zero music file is loaded and music is not
    /// muted.</summary>
    bool MusicActive { get; }

    /// <summary>The requested music file (DAT_800786DC).</summary>
    int RequestedMusic { get; set; }

    /// <summary>An asynchronously requested music file waiting for the owned
    /// sound bank to finish loading (DAT_800786E4).</summary>
    int PendingMusic { get; set; }

    /// <summary>True while <see cref="PendingMusic"/> waits for its owned
    /// sound bank.</summary>
    bool MusicBankLoading { get; }

    /// <summary>Music start volume.</summary>
    int MusicStartVolume { get; set; }

    /// <summary>Close the withheld music (movie loop teardown).</summary>
    void CloseHeldMusic();

    /// <summary>Full music release: silence + channel pause +
    /// state cleanup.</summary>
    void ReleaseMusic();

    /// <summary>Requests the named music file
    /// (<c>FUN_8002C264</c>).</summary>
    void RequestMusic(int music);

    /// <summary>Sets the field-music overlay
    /// volume (<c>FUN_8002C518</c>).</summary>
    void FadeMusic(int volume, int ticks);

    /// <summary>Linear semitone and timer interpolation.</summary>
    void ShiftMusic(int semitones, int ticks);

    /// <summary>Uniform timer interpolation.</summary>
    void ScaleMusicTempo(int scale, int ticks);

    /// <summary>Begins an explicit timed music switch.</summary>
    void BeginBankChange(int slot, int resource);

    /// <summary>Completes the switch once the owned bank is loaded.</summary>
    void FinishBankChange();

    /// <summary>Starts movie music cue playback.</summary>
    void StartMovieCues(int list);

    /// <summary>One per-timed-frame playback step.</summary>
    void StepMovieCues(int firstFrame, int frame);

    /// <summary>End-of-timed-state teardown.</summary>
    void EndMovieCues();

    /// <summary>Ramps the CD-DA volume over ticks.</summary>
    void RampCdVolume(int volume, int ticks);
}
