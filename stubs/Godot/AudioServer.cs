// The engine's stand-in (see stubs/README.md): the audio buses, of which there is one, "Master"
// (index 0); its volume, mute and effects are held. There is no output device, so the driver is
// the engine's "Dummy".
namespace Godot;

public static partial class AudioServer
{
    private static readonly List<(AudioEffect Effect, bool Enabled)> MasterEffects = [];
    private static float _masterVolumeDb;
    private static bool _masterMute;

    public static void AddBusEffect(int @busIdx, AudioEffect @effect, int @atPosition = -1)
    {
        if (@busIdx != 0 || @effect is null) return;
        int at = @atPosition < 0 || @atPosition > MasterEffects.Count ? MasterEffects.Count : @atPosition;
        MasterEffects.Insert(at, (@effect, true));
    }

    public static AudioEffect GetBusEffect(int @busIdx, int @effectIdx) =>
        @busIdx == 0 && @effectIdx >= 0 && @effectIdx < MasterEffects.Count ? MasterEffects[@effectIdx].Effect : null;

    public static int GetBusEffectCount(int @busIdx) => @busIdx == 0 ? MasterEffects.Count : 0;

    // -1 for a bus that does not exist.
    public static int GetBusIndex(StringName @busName) => (string)@busName == "Master" ? 0 : -1;

    public static string GetDriverName() => "Dummy";

    public static void SetBusEffectEnabled(int @busIdx, int @effectIdx, bool @enabled)
    {
        if (@busIdx == 0 && @effectIdx >= 0 && @effectIdx < MasterEffects.Count)
            MasterEffects[@effectIdx] = (MasterEffects[@effectIdx].Effect, @enabled);
    }

    public static void SetBusMute(int @busIdx, bool @enable)
    {
        if (@busIdx == 0) _masterMute = @enable;
    }

    public static void SetBusVolumeDb(int @busIdx, float @volumeDb)
    {
        if (@busIdx == 0) _masterVolumeDb = @volumeDb;
    }
}
