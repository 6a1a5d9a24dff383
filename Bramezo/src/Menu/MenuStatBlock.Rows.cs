namespace Bramezo.Menu;

/// <summary>The status block's rows: one figure and one gauge per reading.</summary>
public static partial class MenuStatBlock
{
    /// <summary>The rows' pitch, one glyph high.</summary>
    public const int RowPitch = 8;
    /// <summary>The gauge's height.</summary>
    public const int GaugeHeight = 4;

    /// <summary>
    /// The ceiling each reading's gauge is scaled against, the same caps the display stats are cut
    /// to: page 0 is CharacterEquipmentCatalog.Display's attack, hit, defence, evade, ether, ether
    /// defence and agility; page 1 is GearMenuRules.Display's 16-bit attack, defence and ether
    /// defence and its 8-bit response, agility and ether amp.
    /// </summary>
    private static readonly int[][] Limits =
    [
        [250, 99, 250, 99, 250, 250, 16],
        [0xFFFF, 0xFFFF, 0xFFFF, 0xFF, 0xFF, 0xFF],
    ];

    /// <summary>
    /// One row per reading from (x, y) down: the shown figure, then, when compared, the compared
    /// figure in the colour of its change (lighter when it rises, red when it falls, dark grey when
    /// equal), then the gauge of the reading that would stand.
    /// </summary>
    public static void Draw(MenuProgram program, int x, int y, int page, int[] shown, int[] compare,
        Action<MenuPacket> add, bool compared = false)
    {
        // Page 0 readings stop at 250, three digits; the Gear's run to five.
        int first = page == 0 ? 6 : 4, count = page == 0 ? 3 : 5, column = 8 * count + 16;
        int[] limits = Limits[page == 0 ? 0 : 1];
        for (int row = 0; row < shown.Length; row++)
        {
            int top = y + row * RowPitch;
            MenuCharacterPage.Figure(program, (uint)shown[row], first, count, x, top, true, add);
            int left = x + column;
            if (compared)
            {
                int before = shown[row], after = compare[row];
                MenuCharacterPage.Figure(program, (uint)after, first, count, left, top, true,
                    packet => add(after == before ? Dim(packet)
                        : Shade(packet, after > before ? 0x00C0C0C0u : 0x004040C0u)));
                left += column;
            }
            int value = compared ? compare[row] : shown[row];
            int width = Width(value, row < limits.Length ? limits[row] : 0);
            if (width > 0)
                add(MenuPacket.FlatQuad([(left, top + 2), (left + width, top + 2),
                    (left, top + 2 + GaugeHeight), (left + width, top + 2 + GaugeHeight)], 0x808080));
        }
    }
}
