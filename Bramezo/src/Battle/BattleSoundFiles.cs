namespace Bramezo.Battle;

// Battle audio file identifiers used by the retail event sound command: the
// resident battle directory and the file of its resident sound set.
public static class BattleSoundFiles
{
    /// <summary>
    /// These are constants, so the values are compiled into every caller; changing them needs those
    /// callers rebuilt.
    /// </summary>
    public const int ResidentBattleDirectory = 44;
    public const int ResidentBattleSetFile = 3;
}
