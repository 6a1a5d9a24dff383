namespace Bramezo.Battling;

/// <summary>The menu pad record <c>DAT_8007B560</c>, read by
/// <c>FUN_80021614</c>.</summary>
public struct BattlingMenuPad
{
    /// <summary>
    /// Suffixes 0 and 1 are the two pads, each with held, repeat and pressed words.
    /// </summary>
    public ushort Held0, Repeat0, Pressed0;
    public ushort Held1, Repeat1, Pressed1;
    public byte StickX0, StickY0, StickX1, StickY1;
    public byte Type0, Type1;
    public int Vsync;
}
