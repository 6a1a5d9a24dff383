namespace Bramezo.Field;
/// <summary>The deterministic sound sink for authored contracts.</summary>
public sealed class RecordingFieldSound : IFieldSound
{
    /// <summary>The sequencer's most recent music command.</summary>
    public int RequestedMusic { get; set; } = 255;
    /// <summary>Whether a channel remains active.</summary>
    public bool MusicActive { get; set; }
    /// <summary>The held replacement sequence.</summary>
    public int PendingMusic { get; set; }
    /// <summary>Whether a soundbank is being replaced.</summary>
    public bool MusicBankLoading { get; set; }
    /// <summary>The ordinary music start volume.</summary>
    public int MusicStartVolume { get; set; }
    /// <summary>The number of reported active voices.</summary>
    public int Tracks;
    /// <summary>Ordered sound effects and mutations.</summary>
    public readonly List<string> Calls = new();
    /// <summary>Records a held stop.</summary>
    public void CloseHeldMusic() { Calls.Add("close-held"); }
    /// <summary>Records a released stop.</summary>
    public void ReleaseMusic() { Calls.Add("release"); }
    /// <summary>Records a sequencer request.</summary>
    public void RequestMusic(int music) { Calls.Add($"request {music}"); }
    /// <summary>Records a one-shot sound.</summary>
    public void PlaySound(int sound, int volume, int pan, int channel) { Calls.Add($"sound {sound} {volume} {pan} {channel}"); }
    /// <summary>Records a key-at-zero sound operation.</summary>
    public void PlayOrStopSound(int sound, int channel) { Calls.Add($"sound-or-stop {sound} {channel}"); }
    /// <summary>Records a channel stop.</summary>
    public void StopChannel(int driverChannel) { Calls.Add($"stop-channel {driverChannel}"); }
    /// <summary>Records a channel start.</summary>
    public void PlayOnChannel(int sound, int driverChannel, int volume, int pan) { Calls.Add($"play-channel {sound} {driverChannel} {volume} {pan}"); }
    /// <summary>Records a fade.</summary>
    public void FadeChannel(int driverChannel, int volume, int ticks) { Calls.Add($"fade-channel {driverChannel} {volume} {ticks}"); }
    /// <summary>Records a volume write.</summary>
    public void SetChannelVolume(int driverChannel, int volume) { Calls.Add($"channel-volume {driverChannel} {volume}"); }
    /// <summary>Records a pan write.</summary>
    public void PanChannel(int driverChannel, int pan) { Calls.Add($"pan-channel {driverChannel} {pan}"); }
    /// <summary>Reports and records active voices.</summary>
    public int PlayingTracks() { Calls.Add("playing"); return Tracks; }
    /// <summary>Records a music fade.</summary>
    public void FadeMusic(int volume, int ticks) { Calls.Add($"fade-music {volume} {ticks}"); }
    /// <summary>Records a pitch shift.</summary>
    public void ShiftMusic(int semitones, int ticks) { Calls.Add($"shift-music {semitones} {ticks}"); }
    /// <summary>Records a tempo scale.</summary>
    public void ScaleMusicTempo(int scale, int ticks) { Calls.Add($"tempo-music {scale} {ticks}"); }
    /// <summary>Records a bank transaction start.</summary>
    public void BeginBankChange(int slot, int resource) { Calls.Add($"bank-begin {slot} {resource}"); }
    /// <summary>Records a committed bank transaction.</summary>
    public void FinishBankChange() { Calls.Add("bank-finish"); }
    /// <summary>Records a successful movie-music load.</summary>
    public void StartMovieCues(int list) { Calls.Add($"cues-start {list}"); }
    /// <summary>Records a measured cue step.</summary>
    public void StepMovieCues(int firstFrame, int frame) { Calls.Add($"cues {firstFrame} {frame}"); }
    /// <summary>Records cue cleanup.</summary>
    public void EndMovieCues() { Calls.Add("cues-end"); }
    /// <summary>Records a CD-level ramp.</summary>
    public void RampCdVolume(int volume, int ticks) { Calls.Add($"cd-volume {volume} {ticks}"); }
}
