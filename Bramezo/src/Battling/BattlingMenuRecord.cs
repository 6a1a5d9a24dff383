namespace Bramezo.Battling;

/// <summary>
/// One 60-byte menu record at <see cref="BattlingMenu.Records"/>: byte 0 the layout width,
/// word 4 the first item, half 8 the item count, half 10 the parent menu, word 12 the draw
/// hook, half 18 the cursor, halves 20 and 22 the text top and left; the box is laid out by
/// <see cref="BattlingMenu.Initialise"/>.
/// </summary>
public sealed class BattlingMenuRecord
{
    public uint Address;
    public byte Layout;
    /// <summary>The first item's index in <see cref="BattlingMenu.Items"/>.</summary>
    public int First;
    public short Count;
    public short Parent;
    public uint Hook;
    public short Cursor;
    public short Top;
    public short Left;
    public short BoxX;
    public short BoxY;
    public short BoxWidth;
    public short BoxHeight;
}
