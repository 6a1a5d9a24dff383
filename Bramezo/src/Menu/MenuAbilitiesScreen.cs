/*
 * Builds the ability (ether) list screen of a party member as draw packets in a MenuOrderTable,
 * and builds the view that screen draws from. View turns an AbilitiesScreenState into a
 * MenuAbilitiesView of rows, labels and description widths. Entering, Closing and Draw each pass
 * Frame a Shown value that picks which parts appear. Entering and Closing are called once per
 * animation frame and return true once their transition is done. Frame appends packets in a fixed
 * order and ends with windows, arcs and the backdrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>
/// The ether list of a party member, with its EP rows, target labels and description.
/// </summary>
public static class MenuAbilitiesScreen
{
    const int Entry = 4;

    /// <summary>One line per magic plus the two EP rows.</summary>
    public const int Rows = 14;

    /// <summary>The twelve magic slots.</summary>
    public const int Cells = 12;

    /// <summary>
    /// Top panels are drawn while frame &lt; slide, and the clock through entryEnd. For example, if
    /// SlideOutFrames gives 3, then slide is 4 and entryEnd is 5, so the method can return true
    /// from frame 6 once the glide has settled.
    /// </summary>
    public static bool Entering(MenuProgram program, MainMenuView main, MenuAbilitiesView view, int frame,
        MenuOrderTable table, MenuScreenMatrix? start = null)
    {
        int slide = 1 + MenuEntry.SlideOutFrames(main), entryEnd = slide + 1;
        var glide = MenuEntry.Matrix(frame, 1, start);
        bool down = frame >= 1;
        Frame(program, view, table, false, glide, new Shown(down, down, down, frame <= entryEnd ? main.PlayTicks : null),
            frame < slide ? new MenuEntry.Top(main, Math.Max(0, frame - 1), true, true) : null);
        return frame > entryEnd && glide.Settled;
    }

    /// <summary>
    /// Once frame passes end, the caller's top callback draws the next screen into the same table
    /// and closing reports done. Labels and the list cursor are hidden throughout, and rows stay
    /// until frame reaches end.
    /// </summary>
    public static bool Closing(MenuProgram program, MainMenuView main, MenuAbilitiesView view, int frame,
        MenuOrderTable table, Action<MenuOrderTable> top)
    {
        int end = MenuEntry.CloseFrames(main), last = end - 1;
        if (frame > end)
        {
            top(table);
            return true;
        }

        // Frame is clamped to last so that frame end reuses the final shot.
        var shot = MenuEntry.Closing(main, Math.Min(frame, last)).Value;
        bool down = frame < end;
        Frame(program, view, table, false, MenuEntry.Closing(frame),
            new Shown(false, false, down, frame == last || frame == end ? main.PlayTicks : null), shot);
        return false;
    }

    public static void Draw(MenuProgram program, MenuAbilitiesView view, MenuOrderTable table, bool fromStatus = false)
        => Frame(program, view, table, fromStatus, null, new Shown(true, true, true, null), null);

    static void Frame(MenuProgram program, MenuAbilitiesView view, MenuOrderTable table, bool fromStatus,
        MenuScreenMatrix? matrix, Shown parts, MenuEntry.Top? top)
    {
        // Packets sent through place follow the matrix glide when one is given. Packets added
        // straight to the table, such as money and the clock, stay in place.
        var place = matrix?.Through(table.AddElement) ?? table.AddElement;
        if (parts.Labels) foreach (var label in view.Labels) place(Label(program, label));
        table.AddElement(MenuPacket.DrawMode(5, false, false));
        if (top is { } t) MenuEntry.Panels(program, t, table.AddElement);
        MenuEntry.Money(program, top, table.AddElement);
        if (parts.Clock is { } c) MenuMainScreen.PlayTime(program, c, table.AddElement);
        if (parts.ListCursor) MenuItemsScreen.ListCursor(program, view.Cell, view.CursorTicks, place, 2);
        if (parts.Rows) RowsAndDescription(program, view, place);
        MenuMarkers.Draw(program, 2, view.ListedMembers, place);
        var windows = new List<MenuWindow>();
        // The gold window comes first, then the clock window, then the four ability windows, and
        // this list is handed to Link together with the matrix.
        if (top is { Gold: true }) windows.Add(MenuMainScreen.Windows[0]);
        if (parts.Clock is not null) windows.Add(MenuMainScreen.Windows[1]);
        if (parts.Rows) windows.AddRange(Windows(program, view.Kind));
        MenuWindows.Link(program, table, windows, matrix);
        MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
        if (fromStatus) MenuArcs.Options(program, 0, view.MainCursor, 1, 3, table.AddElement, 0x801EA1EC);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// Cells 0 to 11 get a name strip at a computed grid spot and a value strip. The two EP rows,
    /// 12 and 13, get only a value strip. For cell 3 the name lands at x=(136+36)&amp;~3=172 and
    /// y=(16+18)&amp;~1=34.
    /// </summary>
    static void RowsAndDescription(MenuProgram program, MenuAbilitiesView view, Action<MenuPacket> add)
    {
        for (int cell = 0; cell < Rows; cell++)
        {
            if (view.Rows[cell] is not { } row) continue;
            if (cell < Cells)
                add(MenuItemsScreen.Strip(cell, 1, row.Enabled, row.NameWidth,
                    ((cell & 1) * 136 + 36) & ~3, ((cell >> 1) * 16 + 18) & ~1));
            add(MenuItemsScreen.Strip(cell, 2, row.Enabled, row.ValueWidth,
                program.Word(0x801E9DDCu + (uint)cell * 4), program.Word(0x801E9E14u + (uint)cell * 4)));
        }

        // When a description exists and the cursor row is filled, that row's name is drawn again
        // in full at (18,142), above two description lines at y 158 and 174.
        if (view.Description is (var first, var second) && view.Rows[view.Cell] is { } marked)
        {
            add(MenuItemsScreen.Full(MenuItemsScreen.Strip(view.Cell, 1, marked.Enabled, marked.NameWidth, 18, 142)));
            add(MenuItemsScreen.Description(first, 28, 158, 0));
            add(MenuItemsScreen.Description(second, 28, 174, 1));
        }

        MenuEquipScreen.MemberName(program, view.Slot, view.Character, 1, add);
    }

    /// <summary>
    /// X is read from a table indexed by the label's Row, and y from a table indexed by its Place.
    /// </summary>
    public static MenuPacket Label(MenuProgram program, MenuAbilityLabel label)
        => MenuStatusScreen.Strip(label.Row, 4, label.Width,
            program.UHalf(0x801E9EE8u + ((uint)label.Row * 4)), program.UHalf(0x801E9F28u + ((uint)label.Place * 4)));

    /// <summary>
    /// The second and fourth windows take their position or width from per-kind tables.
    /// </summary>
    public static IEnumerable<MenuWindow> Windows(MenuProgram program, int kind) => [
        new(3, 200, 134, 80, 24, true, 4),
        new(4, program.UHalf(0x801E9794u + ((uint)kind * 4)), 166,
            program.UHalf(0x801E97A0u + ((uint)kind * 4)), 24, true, 4),
        new(5, Cells, 134, 172, 56, true, 4),
        new(6, 16, 10, program.UHalf(0x801E9788u + ((uint)kind * 4)), 112, true, 4),
    ];

    public static MenuAbilitiesView View(BramezoDisc disc, MenuProgram program, AbilitiesScreenState screen,
        int mainCursor, int listed, int cursorTicks)
    {
        var text = MenuText.For(disc);
        // Label widths come from menu text chosen by a byte table indexed by row.
        int LabelWidth(int row) => text.Menu(program.Byte(0x801EA548u + (uint)row));

        var member = screen.Character;
        int character = member.Id;
        var rows = new MenuAbilityRow?[Rows];
        for (int cell = 0; cell < Cells; cell++)
        {
            int flag = screen.Flag(cell);
            // A zero flag leaves the slot null, so nothing is drawn for it; bit 0x80 of the flag
            // marks the row enabled.
            if (flag == 0) continue;
            var ether = screen.Ether(cell);
            rows[cell] = new(ether.Cost, (flag & 0x80) != 0,
                text.Width(text.EtherName(character, cell)), text.Width(text.Quantity(ether.Cost)));
        }

        // The EP rows hold current and max EP with a name width of 0, because they have no name
        // strip.
        rows[Cells] = new((int)member.Ep, true, 0, text.Width(text.Quantity((int)member.Ep)));
        rows[13] = new((int)member.MaxEp, true, 0, text.Width(text.Quantity((int)member.MaxEp)));

        // A SortedDictionary makes the labels come out ordered by row. Kind can reach 6, and then
        // it replaces the fixed row-6 label with one at place 0.
        var labels = new SortedDictionary<int, MenuAbilityLabel>
        {
            [6] = new(6, 1, LabelWidth(6)),
            [7] = new(7, 1, LabelWidth(7)),
        };

        (int first, int second)? description = null;
        if (rows[screen.Cursor] is not null)
        {
            int id = character * 16 + screen.Cursor;
            description = (text.Width(text.EtherDescription(id * 2)),
                text.Width(text.EtherDescription(id * 2 + 1)));
            int target = text.EtherTarget(character, screen.Cursor);
            // For example, target 0x1002 gives where 0 (0x1000 set, 0x4000 clear) and kind 5.
            int where = (target & 0x4000) != 0 ? 2 : (target & 0x1000) == 0 ? 1 : 0;
            int kind = (target & 3) + 3;
            labels[where] = new(where, 0, LabelWidth(where));
            labels[kind] = new(kind, 0, LabelWidth(kind));
        }

        var visible = labels.Values.ToArray();
        return new(screen.Member, character, screen.Cursor, cursorTicks, mainCursor, listed, rows,
            description, visible, 0);
    }

    /// <summary>
    /// Clock carries the play ticks to show, or null to hide the clock.
    /// </summary>
    readonly record struct Shown(bool Labels, bool ListCursor, bool Rows, uint? Clock);
}
