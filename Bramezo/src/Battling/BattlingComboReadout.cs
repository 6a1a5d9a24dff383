namespace Bramezo.Battling;

/// <summary>The combo words the status packet for <c>0x801A72DA</c> reads
/// (<c>FUN_8001CF68</c>).</summary>
public struct BattlingComboReadout
{
    public byte ComboState;
    public byte Damage;
    public byte StartedName;
    public int StartClock;
    public int LastClock;

    /// <summary>
    /// Byte constants 15, 16 and 17 are consecutive and share ComboState's byte width.
    /// </summary>
    public const byte Shot = 15;
    public const byte Rest = 16;
    public const byte Cleared = 17;
}
