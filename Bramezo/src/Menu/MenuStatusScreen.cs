/*
 * Builds and draws the menu's status page. View gathers a character's values, text widths and
 * weight from the disc into a MenuStatusView record. Draw emits the full page into a
 * MenuOrderTable: label strips, cursor, character page, stat block, equipment names, play time,
 * markers, a window and option arcs, then the backdrop. Entering and Closing hand the same drawing
 * steps, bundled by Pieces, to MenuEntry for page transitions. OptionOpening draws a reduced frame
 * with no page content and adds the option arcs only when options is true.
 */
using System;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>
/// View fills EquipmentWidths with four widths (the weapon, then three accessories) and LabelWidths
/// with three. EquipmentNames and LabelStrips index these arrays by row.
/// </summary>
public sealed record MenuStatusView(int Slot, int Character, int GearId, MenuMember Member, uint Exp,
    CharacterDisplayStats Shown, (int Hal, int Kin) Weight, int[] EquipmentWidths, int[] LabelWidths,
    int MainCursor, int Cursor, int ListedMembers, uint PlayTicks);

public static class MenuStatusScreen
{
    private const int Entry = 4;

    public static void Draw(MenuProgram program, MenuStatusView view, MenuOrderTable table)
    {
        LabelStrips(program, view.LabelWidths, table.AddElement);
        MenuMainScreen.Cursor(program, view.Cursor + 7, table.AddElement);
        Page(program, view, table.AddElement);
        MenuStatBlock.Draw(program, 152, 38, page: 0, view.Shown, view.Shown, table.AddElement);
        EquipmentNames(program, view, 208, first: 0, rows: 5, table.AddElement);
        MenuMainScreen.PlayTime(program, view.PlayTicks, table.AddElement);
        MenuMarkers.Draw(program, 0, view.ListedMembers, table.AddElement);
        MenuWindows.Link(program, table, [new MenuWindow(1, 204, 198, 80, 16, false, Entry)]);
        MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
        MenuArcs.Options(program, 0, view.MainCursor, view.Cursor, 3, table.AddElement, 2149491180u);
        MenuMainScreen.Backdrop(table);
    }

    public static void OptionOpening(MenuProgram program, MenuStatusView view, bool options, int markers,
        MenuOrderTable table)
    {
        // Starts with a draw-mode packet before the shared pieces. Unlike Draw, it adds no label
        // strips, character page, stats or equipment names.
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        MenuMainScreen.PlayTime(program, view.PlayTicks, table.AddElement);
        MenuMarkers.Draw(program, markers, view.ListedMembers, table.AddElement);
        MenuWindows.Link(program, table, [MenuMainScreen.Windows[1]]);
        MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
        if (options)
            MenuArcs.Options(program, 0, view.MainCursor, view.Cursor, 3, table.AddElement, 2149491180u);
        MenuMainScreen.Backdrop(table);
    }

    public static bool Entering(MenuProgram program, MainMenuView main, MenuStatusView view, int frame,
        MenuOrderTable table, MenuScreenMatrix? start = null)
        => MenuEntry.PageOpening(program, main, Pieces(program, view), frame, table, start);

    public static bool Closing(MenuProgram program, MainMenuView main, MenuStatusView view, int frame,
        MenuOrderTable table, Action<MenuOrderTable> top)
        => MenuEntry.PageClosing(program, main, Pieces(program, view), frame, table, top);

    /// <summary>
    /// Repeats Draw's steps as separate callbacks and passes Draw itself for the full frame. A
    /// change to Draw's content must be mirrored here, or the transition frames will differ from
    /// the settled page.
    /// </summary>
    private static MenuEntry.PagePieces Pieces(MenuProgram program, MenuStatusView view)
        => new(
            @add => LabelStrips(program, view.LabelWidths, @add),
            0,
            @add => Page(program, view, @add),
            @add => MenuStatBlock.Draw(program, 152, 38, 0, view.Shown, view.Shown, @add),
            @add => EquipmentNames(program, view, 208, 0, 5, @add),
            @add => MenuMarkers.Draw(program, 0, view.ListedMembers, @add),
            view.PlayTicks, view.MainCursor, 3,
            @add => MenuArcs.Options(program, 0, view.MainCursor, view.Cursor, 3, @add, 2149491180u),
            t => Draw(program, view, t), true);

    public static void LabelStrips(MenuProgram program, int[] widths, Action<MenuPacket> add)
    {
        // Draws three label strips in lanes 3 to 5, so widths needs at least three entries. Each
        // strip's screen x and y are read through program.Word from two tables in 4-byte steps.
        for (int row = 0; row < 3; row++)
        {
            int lane = 3 + row;
            add(Strip(lane, 4, widths[row], program.Word((uint)(0x801E9E4C + row * 4)),
                program.Word((uint)(0x801E9E58 + row * 4))));
        }
    }

    public static MenuPacket Strip(int row, int vbase, int width, int x, int y)
    {
        // Picks the texture source from row. Bit 1 of row selects u 0 or 128, and each whole four
        // in row + vbase moves v down 13. For example, row 3 with vbase 4 gives u 128 and v 13,
        // while row 0 with vbase 12 gives u 0 and v 39. Odd rows use the CLUT at x 16 and even
        // rows the one at x 0.
        int page = (row >> 1 & 1) << 7, v = (row + vbase) / 4 * 13;
        ReadOnlySpan<(int, int)> screen = [(x, y), (x + width, y), (x, y + 13), (x + width, y + 13)];
        ReadOnlySpan<(int, int)> uv = [(page, v), (page + width, v), (page, v + 13), (page + width, v + 13)];
        return MenuPacket.TexturedQuad(screen, uv, MenuPacket.Clut((row & 1) * 16, 465), MenuPacket.Page(0, 0, 320, 0), 0x808080, false);
    }

    public static void Page(MenuProgram program, MenuStatusView view, Action<MenuPacket> add)
    {
        // Converts the member's values to the unsigned fields the character page takes, and adds
        // Exp and the Hal/Kin weight from the view.
        MenuMember m = view.Member;
        MenuCharacterPage.Draw(program, 0, view.Slot, view.Character, view.GearId, mounted: false,
            new((uint)m.Hp, (uint)m.MaxHp, (uint)m.Ep, (uint)m.MaxEp, m.Level, view.Exp, m.ExpToNext,
                (uint)view.Weight.Hal, view.Weight.Kin), add);
    }

    public static void EquipmentNames(MenuProgram program, MenuStatusView view, int x, int first, int rows,
        Action<MenuPacket> add)
    {
        // Only the y lookup is offset by first. Widths are indexed by row alone, so
        // EquipmentWidths needs an entry for every drawn row except row 4.
        for (int row = 0; row < rows; row++)
        {
            int y = program.Word((uint)(0x801E9D88 + (row + first) * 4));
            if (row == 4)
            {
                // The fifth row comes from a 96-wide source chosen by Slot. Its u is the word
                // shifted left by 2 and masked to 252, so a word of 5 gives 20, and its v is a
                // byte. The CLUT x alternates between 0 and 16 with the parity of GearId + 11.
                int x0 = program.Word((uint)(0x801EA584 + view.Slot * 4)) << 2 & 252;
                int y0 = program.Byte((uint)(0x801EA5D0 + view.Slot * 4));
                add(MenuPacket.TexturedQuad([new(x, y), new(x + 96, y), new(x, y + 13), new(x + 96, y + 13)],
                    [new(x0, y0), new(x0 + 96, y0), new(x0, y0 + 13), new(x0 + 96, y0 + 13)],
                    MenuPacket.Clut((view.GearId + 11 & 1) * 16, 465), MenuPacket.Page(0, 0, 384), 0x808080, false));
            }
            else
                add(Strip(row, 12, view.EquipmentWidths[row], x, y));
        }
    }

    /// <summary>
    /// Measures text widths for the weapon, the three accessories and menu labels 19 to 21, and
    /// computes weight for the disc's unit setting. It then packs these with the screen state into
    /// the view.
    /// </summary>
    public static MenuStatusView View(BramezoDisc disc, StatusScreenState status, int mainCursor, int listed,
        uint playTicks)
    {
        var c = status.Character;
        var text = MenuText.For(disc);
        int[] widths =
            [text.Weapon(c.WeaponId), text.Accessory(c.Accessories[0]), text.Accessory(c.Accessories[1]),
             text.Accessory(c.Accessories[2])];
        int[] labels = [text.Menu(19), text.Menu(20), text.Menu(21)];
        return new(status.Member, c.Id, c.Gear.Id, MenuViews.Member(c), c.PhysicalExp, status.Shown,
            CharacterEquipmentCatalog.Weight(c, MenuProgram.IsMetric(disc)), widths, labels, mainCursor,
            status.Cursor, listed, playTicks);
    }
}
