namespace Bramezo.Battling;

/// <summary>
/// One 20-byte menu item: byte 0 the flags (1 runs the handler with the argument on the
/// confirm, 2 shares the menu's widest half width, 4 is skipped by the cursor), byte 1 the help
/// message, word 4 the text, word 8 the handler, word 12 its argument, half 18 the half width.
/// </summary>
public sealed class BattlingMenuItem
{
    public uint Address;
    public byte Flags;
    public byte Help;
    public string Text = "";
    public uint Handler;
    public int Argument;
    public short HalfWidth;
}
