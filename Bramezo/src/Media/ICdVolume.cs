namespace Bramezo.Media;

/// <summary>
/// The CD-DA guest volume observable (SetCDVol ramping); no hardware effects
/// modelled.
/// </summary>
public interface ICdVolume
{
    /// <summary>
    /// Same signature as IFieldSound.RampCdVolume; CdVolume reports the current level.
    /// </summary>
    void RampCdVolume(int volume, int ticks);
    int CdVolume { get; }
}
