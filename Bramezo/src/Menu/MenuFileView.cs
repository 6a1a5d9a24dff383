/*
 * Holds the file screen's view data and derives two animation values from Ticks.
 */
namespace Bramezo.Menu;

public sealed record MenuFileView(int MainCursor, int OptionCursor, int Options, bool[] Cards,
    byte[][][] Files, int Ticks = 1, FileSaveChoice? Save = null)
{
    /// <summary>
    /// Only the first port has a card, so Of and SaveChoice give it the files and give the second
    /// port none.
    /// </summary>
    public static readonly bool[] PortCards = [true, false];

    public static MenuFileView Of(MainMenuState menu, FileScreenState file, byte[][] files, int ticks = 1,
        FileSaveChoice? save = null)
    {
        return new(menu.Cursor, file.Cursor, file.Count, PortCards, [files, []], ticks, save);
    }

    public static FileSaveChoice SaveChoice(int files)
    {
        ReadOnlySpan<bool> cards = PortCards;
        return new(cards, [files, 0]);
    }

    /// <summary>
    /// Advances every 15 ticks and cycles through 0 to 5: Ticks 1 gives 0, 16 gives 1, and 91 gives
    /// 0 again.
    /// </summary>
    public int IconStep => (Ticks - 1) / 15 % 6;
    public int Highlight
    {
        get
        {
            int value = 0;
            bool falling = false;

            // Replays a triangle wave from tick 1 on every read. It rises by 4 to 128 at Ticks 33,
            // then falls from 124 to 0 and rises again, so it stays within 0 to 128.
            for (int frame = 1; frame < Ticks; frame++)
            {
                if (!falling)
                {
                    value += 4;
                    if (value >= 129)
                    {
                        falling = true;
                        value = 124;
                    }
                }
                else
                {
                    value -= 4;
                    if (value < 0)
                    {
                        falling = false;
                        value = 4;
                    }
                }
            }

            return value;
        }
    }
}
