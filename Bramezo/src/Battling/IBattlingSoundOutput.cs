namespace Bramezo.Battling;

/// <summary>Sound output for the battle frame, over the field channel
/// interface.</summary>
public interface IBattlingSoundOutput
{
    /// <summary>
    /// Same channel operations as IFieldSound, addressed by driver channel number.
    /// </summary>
    void PlayOnChannel(int sound, int driverChannel, int volume, int pan);
    void PanChannel(int driverChannel, int pan);
    void SetChannelVolume(int driverChannel, int volume);
    void StopChannel(int driverChannel);
    void StopAllSounds();
    int SoundChannels(int sound);
}
