/*
 * Builds the draw packets for each frame of the equipment screen and feeds them into a
 * MenuOrderTable. Entering and Closing decide what to show on a given transition frame and pass
 * that to Frame, which routes most packets through the slide matrix. Once the slide-in matrix has
 * settled, Entering switches to Draw. Draw emits the same elements without a transform, plus the
 * list cursor and the stat comparison. Layout positions are read from the program image at fixed
 * addresses. View turns EquipScreenState into the MenuEquipView that these methods read.
 */
namespace Bramezo.Menu;

public static class MenuEquipScreen
{
    const int Entry = 4;
    const uint LabelAddress = 0x801E9F30;
    const uint StatusTextAddress = 0x801EA558;
    const uint PointsAddress = 0x801E9DBC;
    const uint EquipmentSlotAddress = 0x801EA17C;
    const uint EquipmentTopAddress = 0x801EA18C;
    const uint NameWidthAddress = 0x801E9B58;
    const uint NameHeightAddress = 0x801E9B5C;

    public static bool Entering(MenuProgram program, MainMenuView main, MenuEquipView view, int frame,
        MenuOrderTable table, MenuScreenMatrix? start = null)
    {
        // Slide-in lasts one frame plus however many frames the main menu needs to slide out.
        int open = 1 + MenuEntry.SlideOutFrames(main);

        // Checks the matrix of frame - 1, so Draw takes over only after open and after a frame
        // whose matrix had already settled; returning true tells the caller the entry is finished.
        if (frame > open && MenuEntry.Matrix(frame - 1, 1, start).Settled)
        {
            Draw(program, view, table);
            return true;
        }

        bool atEnd = frame >= open;
        bool live = frame >= 1;
        // On frame 0 no parts are live; from frame 1 on, all parts are. The main menu's top panels
        // are passed only before open: with open 5 they appear on frames 0 to 4, using top frame
        // max(0, frame - 1).
        Frame(program, view, table, MenuEntry.Matrix(frame, 1, start),
            new Shown(live, live, live, view.Status.PlayTicks),
            atEnd ? null : new MenuEntry.Top(main, Math.Max(0, frame - 1), true, true));
        return false;
    }

    public static bool Closing(MenuProgram program, MainMenuView main, MenuEquipView view, int frame,
        MenuOrderTable table, Action<MenuOrderTable> top)
    {
        int close = MenuEntry.CloseFrames(main);

        // Past close + 1 the equipment screen is gone, so the caller's top-level drawing runs
        // instead and true is returned.
        if (frame > close + 1)
        {
            top(table);
            return true;
        }

        // Panel state stops advancing at close - 1, so the last frames hold it; the ! relies on
        // MenuEntry.Closing returning a value in that range.
        MenuEntry.Top held = MenuEntry.Closing(main, Math.Min(frame, close - 1))!.Value;
        bool atEnd = frame >= close - 1;
        // With close 6, the rows, name and description show up to frame 5 and the page content up
        // to frame 6. The play-time clock shows from frame 5 on.
        Frame(program, view, table, MenuEntry.Closing(frame), new Shown(frame <= close, frame < close, true,
            atEnd ? main.PlayTicks : null), held);
        return false;
    }

    static void Frame(MenuProgram program, MenuEquipView view, MenuOrderTable table, MenuScreenMatrix matrix,
        Shown parts, MenuEntry.Top? top)
    {
        // Packets added through add are transformed by the slide matrix. Those added straight to
        // the table stay in place: draw mode, panels, money, clock, arcs and backdrop.
        Action<MenuPacket> add = matrix.Through(table.AddElement);
        MenuStatusView status = view.Status;
        // Page-level parts need both flags; Closing keeps Built true and clears Page after close.
        bool drawn = parts.Page && parts.Built;

        if (drawn) LabelStrips(program, view, add);
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        if (top != null) MenuEntry.Panels(program, top.Value, table.AddElement);

        if (drawn)
        {
            MenuStatBlock.Draw(program, 128, 144, 0,
                status.Shown, status.Shown, add);
            MenuStatusScreen.EquipmentNames(program, status, 40, view.Page == 0 ? 5 : 9, Entry, add);
        }

        MenuEntry.Money(program, top, table.AddElement);
        if (parts.Clock is uint time) MenuMainScreen.PlayTime(program, time, table.AddElement);
        if (parts.Rows && parts.Built)
        {
            Rows(view, add);
            MemberName(program, status, add);
            Description(view, add);
        }

        if (drawn) Scrollbar(program, view.Top, view.Count, add);
        MenuMarkers.Draw(program, 1, status.ListedMembers, add);

        List<MenuWindow> windows = [];
        // Windows are collected only for the parts drawn this frame, so they match the content;
        // the four equip windows follow the rows flag.
        if (top?.Gold == true) windows.Add(MenuMainScreen.Windows[0]);
        if (parts.Clock != null) windows.Add(MenuMainScreen.Windows[1]);
        if (parts.Rows && parts.Built) windows.AddRange(Windows(view.Page));
        MenuWindows.Link(program, table, windows, matrix);
        MenuArcs.Dimmed(program, status.MainCursor, table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    public static void Draw(MenuProgram program, MenuEquipView view, MenuOrderTable table)
    {
        MenuStatusView status = view.Status;
        LabelStrips(program, view, table.AddElement);
        // The slot pointer is hidden while the candidate list is open; the animated glyph below
        // marks the list cursor instead.
        if (!view.ListOpen) ListCursor(program, view.Page, view.Row, table.AddElement);
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));

        if (view.ListOpen)
        {
            // With the list open, the stats compare the Before values against the shown ones,
            // using Compared.
            MenuStatBlock.Draw(program, 128, 144, 0, view.Before,
                status.Shown, table.AddElement, view.Compared);
        }
        else
        {
            MenuStatBlock.Draw(program, 128, 144, 0, status.Shown,
                status.Shown, table.AddElement);
        }

        MenuStatusScreen.EquipmentNames(program, status, 40, view.Page == 0 ? 5 : 9, Entry,
            table.AddElement);

        if (view.ListOpen)
        {
            // The glyph number steps back by one every 6 ticks: ListTicks 0 gives 351 and 6 gives
            // 350. y = 20 + 13 × Cursor sits 2 px below that row's strips.
            program.Glyphs.Emit(table.AddElement,
                347 + PsxMath.Mod(4 - view.ListTicks / 6, 5), 160,
                20 + 13 * view.Cursor, 4096);
        }

        Rows(view, table.AddElement);
        MemberName(program, status, table.AddElement);
        Description(view, table.AddElement);
        Scrollbar(program, view.Top, view.Count, table.AddElement);
        MenuMarkers.Draw(program, 1, status.ListedMembers, table.AddElement);
        MenuWindows.Link(program, table, Windows(view.Page));
        MenuArcs.Dimmed(program, status.MainCursor, table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    public static void Rows(MenuEquipView view, Action<MenuPacket> add)
    {
        if (view.Rows == null) return;

        for (int i = 0; i < view.Rows.Length; i++)
        {
            if (view.Rows[i] is not { } row) continue;

            // Each row gets a name strip at x 168 and a quantity strip at x 268, with rows 13 px
            // apart from y 18. Null entries are skipped but keep their slot in the spacing.
            add(MenuItemsScreen.Strip(i, 1, true, row.NameWidth, 168,
                18 + 13 * i));
            add(MenuItemsScreen.Strip(i, 2, true, row.QuantityWidth, 268,
                18 + 13 * i));
        }
    }

    public static void Description(MenuEquipView view, Action<MenuPacket> add)
    {
        int[]? widths = view.Description;
        if (widths == null) return;

        for (int i = 0; i < 3; i++)
        {
            // Strips 8 to 10 hold the three description lines at y 150, 166 and 182; & -2 clears
            // the low bit of the sum. widths must hold at least three entries.
            add(MenuItemsScreen.Strip(i + 8, 1, true, widths[i], 16,
                150 + 16 * i & -2));
        }
    }

    public static int DescriptionTable(bool accessory, bool gear)
    {
        // Bit 0 marks an accessory and bit 1 gear, giving tables 0 to 3; View passes false for
        // gear, so it only gets 0 or 1.
        return (accessory ? 1 : 0) + (gear ? 2 : 0);
    }

    public static IEnumerable<MenuWindow> Windows(int page)
    {
        return
        [
            new(2, 148, 10, 148, 116, true, 4, true),
            new(3, 108, 135, 196, 72, true, 4, false),
            new(4, 16, 12, 128, page == 0 ? 90 : 114, true, 4, false),
            new(5, 8, 142, 96, 64, true, 4, false)
        ];
    }

    public static void LabelStrips(MenuProgram program, MenuEquipView view, Action<MenuPacket> add)
    {
        // Page 0 draws label strips 0 and 1; other pages draw strips 2 to 5. Each strip's y is a
        // 16-bit value at LabelAddress + 4 × member, so StripWidths needs six entries.
        int first = view.Page == 0 ? 0 : 2;
        int end = view.Page == 0 ? 2 : 6;

        for (int member = first; member < end; member++)
        {
            add(MenuStatusScreen.Strip(member, Entry, view.StripWidths[member], 24,
                program.UHalf((uint)(LabelAddress + member * 4))));
        }
    }

    public static int Text(MenuProgram program, int gear, int row)
    {
        // Six bytes per gear table, one per row; View reads table 0, rows 0 to 5, for the labels.
        return program.Byte((uint)(StatusTextAddress + gear * 6 + row));
    }

    public static void ListCursor(MenuProgram program, int page, int row, Action<MenuPacket> add)
    {
        List<MenuPacket> packets = [];
        // Glyph 264 is emitted into a scratch list only to obtain its packet. Its words are
        // cloned, and words 1, 3, 5 and 7 become the corners of a 16×16 square at x 140 to 156.
        // The top comes from a table at PointsAddress with four entries per page.
        program.Glyphs.Emit(packets.Add, 264, 0, 0, 2048);
        int top = program.UHalf((uint)(PointsAddress + (page * 4 + row) * 4));
        uint[] pose = (uint[])packets[0].Words.Clone();
        pose[1] = PsxMath.PackPoint(140, top);
        pose[3] = PsxMath.PackPoint(156, top);
        pose[5] = PsxMath.PackPoint(140, top + 16);
        pose[7] = PsxMath.PackPoint(156, top + 16);
        add(new(pose));
    }

    public static void MemberName(MenuProgram program, MenuStatusView status, Action<MenuPacket> add)
    {
        MemberName(program, status.Slot, status.Character, 0, add);
    }

    public static void MemberName(MenuProgram program, int slot, int character, int place,
        Action<MenuPacket> add)
    {
        // Position for a given place comes from program tables with a 4-byte stride: x is 36 left
        // of the slot word. The name strip is then shifted further left and up by the words at
        // NameWidthAddress and NameHeightAddress.
        int x = program.Word((uint)(EquipmentSlotAddress + place * 4)) - 36;
        int top = program.UHalf((uint)(EquipmentTopAddress + place * 4));
        add(MenuMainScreen.NameStrip(program, slot, character,
            x - program.Word(NameWidthAddress),
            top - program.Word(NameHeightAddress)));
    }

    public static void Scrollbar(MenuProgram program, int top, int limit, Action<MenuPacket> add)
    {
        // An empty list fills the whole 100 px track. Otherwise a 50 px thumb moves down by top ×
        // 50 / limit: top 3 and limit 6 give 300 / 6 / 2 = 25, so y is 43. While top is at most
        // limit, the thumb ends by y 118.
        int offset = limit == 0 ? 0 : top * 100 / limit / 2;
        int height = limit == 0 ? 100 : 50;
        Bar(program, 148, 18 + offset,
            height, add);
    }

    public static void Bar(MenuProgram program, int x, int y, int height, Action<MenuPacket> add)
    {
        List<MenuPacket> packets = [];
        // Same reshaping as ListCursor: glyph 263 becomes an 8 px wide quad of the given height at
        // x, y.
        program.Glyphs.Emit(packets.Add, 263, x, y, 4096);
        uint[] pose = (uint[])packets[0].Words.Clone();
        pose[1] = PsxMath.PackPoint(x, y);
        pose[3] = PsxMath.PackPoint(x + 8, y);
        pose[5] = PsxMath.PackPoint(x, y + height);
        pose[7] = PsxMath.PackPoint(x + 8, y + height);
        add(new(pose));
    }

    public static MenuEquipView View(Bramezo.Disc.BramezoDisc disc, MenuProgram program, EquipScreenState equip,
        int mainCursor, int listed, int listTicks = 0, uint playTicks = 0)
    {
        CharacterState state = equip.Character;
        MenuText text = MenuText.For(disc);
        ReadOnlySpan<int> strings = equip.Named;
        // Non-zero pages use four weapon names; page 0 uses one weapon name followed by three
        // accessory names.
        int[] strips = equip.Page != 0
            ? [text.Weapon(strings[0]), text.Weapon(strings[1]), text.Weapon(strings[2]),
                text.Weapon(strings[3])]
            : [
                text.Weapon(strings[0]), text.Accessory(strings[1]), text.Accessory(strings[2]),
                text.Accessory(strings[3])
            ];
        int[] labels = new int[6];
        for (int row = 0; row < 6; row++) labels[row] = text.Menu(Text(program, 0, row));
        MenuStatusView status = new(equip.Member, state.Id, state.Gear.Id,
            MenuViews.Member(state), state.PhysicalExp, equip.Shown,
            CharacterEquipmentCatalog.Weight(state, program.MetricWeights), strips, [], mainCursor, 0,
            listed, playTicks);
        // Eight visible rows, starting at equip.Top. Rows from 201 on, or with gear 0, stay null,
        // and Rows skips them.
        MenuEquipRow[] rows = new MenuEquipRow[8];

        for (int i = 0; i < rows.Length; i++)
        {
            int row = equip.Top + i;
            int gear = row < 201 ? equip.Candidate(row) : 0;
            if (gear != 0)
            {
                int quantity = equip.Quantity(row);
                // The name width is measured on the accessory or weapon name, depending on
                // ListAccessory.
                rows[i] = new(gear, quantity,
                    text.Width(equip.ListAccessory ? text.AccessoryName(gear) : text.WeaponName(gear)),
                    text.Width(text.Quantity(quantity)));
            }
        }

        // Stays null when nothing is described, so Description draws nothing. Otherwise it holds
        // the widths of the three lines from the table chosen by DescribedAccessory.
        int[]? description = null;
        int table = DescriptionTable(equip.DescribedAccessory, false);
        if (equip.Described != 0)
        {
            description =
            [
                text.Width(text.EquipDescription(table, equip.Described, 0)),
                text.Width(text.EquipDescription(table, equip.Described, 1)),
                text.Width(text.EquipDescription(table, equip.Described, 2))
            ];
        }

        return new(status, equip.Page, equip.Row, equip.Top, equip.MaxTop, equip.Before, labels,
            equip.ListOpen, equip.Cursor, listTicks, equip.Compared, rows, description,
            equip.ListAccessory, equip.Described, table);
    }

    /// <summary>
    /// Page gates the labels, stats, names and scrollbar; Rows gates the rows, name, description
    /// and equip windows; both also need Built. Clock, when set, is the play time to show.
    /// </summary>
    readonly record struct Shown(bool Page, bool Rows, bool Built, uint? Clock);
}
