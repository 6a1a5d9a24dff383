namespace Godot;

public static partial class AudioServer
{
    public static void AddBusEffect(int @busIdx, AudioEffect @effect, int @atPosition = -1) { }
    public static AudioEffect GetBusEffect(int @busIdx, int @effectIdx) => default!;
    public static int GetBusEffectCount(int @busIdx) => default!;
    public static int GetBusIndex(StringName @busName) => default!;
    public static string GetDriverName() => default!;
    public static void SetBusEffectEnabled(int @busIdx, int @effectIdx, bool @enabled) { }
    public static void SetBusMute(int @busIdx, bool @enable) { }
    public static void SetBusVolumeDb(int @busIdx, float @volumeDb) { }
}
