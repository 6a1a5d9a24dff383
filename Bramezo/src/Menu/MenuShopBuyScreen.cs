using System;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>
/// The merchant's Buy screen: eight stock rows with their prices and chosen counts, the list
/// arrow and scroll bar, the hovered item's description and stored count, the party's wearer
/// table, and the Gold, Cost and Left panel. Its list parts are shared with the Sell screen
/// (<see cref="MenuShopSellScreen"/>) and the Gear merchant's lists.
/// </summary>
public static class MenuShopBuyScreen
{
    /// <summary>The main arc of the merchant, three entries: leave, sell, buy.</summary>
    public const uint ArcTable = MenuShopScreen.ArcTable;
    /// <summary>The Buy entry of the arc.</summary>
    public const int Entry = MenuShopScreen.Buy;
    /// <summary>
    /// The Buy panel glyph extents, the entry after the Sell screen's at 0x801D2214: one
    /// 4-byte entry per panel, the horizontal bar glyph then the vertical one.
    /// </summary>
    public const uint PanelGlyphs = 0x801D2218;
    /// <summary>
    /// The Buy panel's HBFs, after the Sell screen's two at 0x801D2228: an X halfword and a Y
    /// halfword per bar.
    /// </summary>
    public const uint PanelX = 0x801D2230;
    /// <summary>Its VBFs, after the Sell screen's two at 0x801D2240.</summary>
    public const uint PanelY = 0x801D2248;
    /// <summary>The panels' bar count.</summary>
    public const int PanelBars = 4;
    /// <summary>The Gold, Cost and Left figure places, an X word and a Y word each, after the panels.</summary>
    public const uint GoldPlace = 0x801D2258, CostPlace = 0x801D2260, LeftPlace = 0x801D2268;
    /// <summary>The wearer table's X words, one per wearer, as the Sell screen reads them.</summary>
    public const uint WearerX = 0x801D21CC;
    /// <summary>The command labels' text ids, one byte each.</summary>
    public const uint LabelTexts = MenuShopScreen.LabelTexts;
    /// <summary>Both command labels.</summary>
    public const int Labels = 2;
    /// <summary>The chosen glyph of the Buy list.</summary>
    public const int ChosenGlyph = 241;
    /// <summary>Every list screen has eight name and price rows, 13 pixels apart from Y 50.</summary>
    public const int Rows = 8, RowTop = 50, RowPitch = 13;
    /// <summary>The wearer cells' top and size.</summary>
    public const int WearerY = 162, WearerSize = 16;
    /// <summary>
    /// The frames the screen's own open takes: frame 0 alone, then the list through the entry
    /// matrix while up to eleven characters' portraits join; from this frame the screen is whole.
    /// </summary>
    public const int EntryFrames = 12;

    /// <summary>The list, header and command windows, the Gear merchant's Buy layout.</summary>
    public static readonly MenuWindow[] Windows =
    [
        new MenuWindow(2, 12, 42, 196, 116, true, 4, true),
        new MenuWindow(3, 32, 14, 252, 20),
        new MenuWindow(5, 224, 122, 64, 36),
    ];

    /// <summary>
    /// Draws a complete Buy screen. Without <paramref name="overlay"/> the list arrow and the
    /// command label are left off, as on the frame the screen is left on.
    /// </summary>
    public static void Draw(MenuProgram program, MenuShopBuyView view, MenuOrderTable table, bool overlay = true)
    {
        if (overlay) table.AddElement(MenuGearShopListScreen.Label(0, view.LabelWidth, view.LabelWidth));
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        if (overlay) ListCursor(program, view.Cursor, view.ListTicks, table.AddElement);
        List(program, view, table.AddElement);
        ScrollBar(program, view.Count, view.Scroll, table.AddElement);
        MenuMainScreen.Arc(program, Entry, packet => table.AddElement(MenuArcs.Faded(packet, 32)), MenuShopScreen.Entries, ArcTable);
        MenuWindows.Link(program, table, Windows);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>Draws one entry frame of the screen's own open; past the entry frames it
    /// draws the complete screen and returns true.</summary>
    public static bool Entering(MenuProgram program, MenuShopBuyView view, int frame, MenuOrderTable table)
    {
        if (frame >= EntryFrames)
        {
            Draw(program, view, table);
            return true;
        }
        MenuScreenMatrix matrix = MenuEntry.Matrix(frame, 1);
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        // Frame 0 draws only the draw mode, arc and backdrop; from frame 1 the list and windows
        // come in through the entry matrix, the arrow held at tick 0 and the panel and gold off,
        // while the portraits join one character a frame straight into the table.
        if (frame >= 1)
        {
            Action<MenuPacket> add = matrix.Through(table.AddElement);
            ListCursor(program, view.Cursor, 0, add);
            List(program, view, add, Math.Min(frame, 11), false, false, table.AddElement);
            ScrollBar(program, view.Count, view.Scroll, add);
        }
        MenuMainScreen.Arc(program, Entry, packet => table.AddElement(MenuArcs.Faded(packet, 32)), MenuShopScreen.Entries, ArcTable);
        if (frame >= 1)
            MenuWindows.Link(program, table, Windows, matrix);
        MenuMainScreen.Backdrop(table);
        return false;
    }

    /// <summary>The list body — the wearer frames, panel, portraits, rows, description, stored
    /// count, gold panel, chosen counts and the wearers' changes — with no draw mode set.</summary>
    public static void List(MenuProgram program, MenuShopBuyView view, Action<MenuPacket> add,
        int portraitsBelow = int.MaxValue, bool panel = true, bool gold = true,
        Action<MenuPacket>? portraits = null)
    {
        Frames(program, view.Shown, add, WearerX);
        if (panel)
        {
            Panel(program, PanelGlyphs, PanelX, PanelY, PanelBars, portraits ?? add);
            Marks(program, view.Shown, portraits ?? add, WearerX);
        }
        Portraits(program, Array.FindAll(view.Shown, wearer => wearer.Character < portraitsBelow),
            portraits ?? add, WearerX);
        for (int row = 0; row < Rows && row < view.Rows.Length; row++)
        {
            MenuShopRow? stock = view.Rows[row];
            if (stock is null) continue;
            int baseline = RowTop + row * RowPitch;
            add(MenuItemsScreen.Strip(row, 1, stock.Affordable, stock.NameWidth, 36, baseline));
            add(MenuItemsScreen.Strip(row, 2, stock.Affordable, stock.PriceWidth, 140, baseline));
        }
        if (view.Item != 0)
        {
            add(MenuItemsScreen.Description(view.DescriptionWidth, 44, 18, 0));
            // The stored count sits in cell 9's second layer, where ShopBuyPage writes it.
            add(MenuItemsScreen.Strip(9, 2, true, view.StoredWidth, 248, 142));
        }
        if (gold) GoldPanel(program, view.Gold, view.Cost, view.Left, add);
        Chosen(program, ChosenGlyph, Array.ConvertAll(view.Rows, row => row?.Chosen ?? 0), add);
        for (int i = 0; i < view.Shown.Length; i++)
        {
            MenuShopWearer wearer = view.Shown[i];
            // Each wearer has a 26-pixel column; attack goes on Y 190 and defence on Y 198.
            if (!wearer.Admits) continue;
            Change(program, wearer.Attack, wearer.AttackFalls, 73 + 26 * i, 190, add);
            Change(program, wearer.Defence, wearer.DefenceFalls, 73 + 26 * i, 198, add);
        }
    }

    /// <summary>
    /// The list arrow beside a row: five frames stepping one every 6 ticks, 8 pixels left of the
    /// row's name strip and 2 below its top, as the equipment list places it.
    /// </summary>
    public static void ListCursor(MenuProgram program, int cursor, int ticks, Action<MenuPacket> add)
        => program.Glyphs.Emit(add, 347 + PsxMath.Mod(4 - ticks / 6, 5), 28,
            RowTop + 2 + RowPitch * cursor, 4096);

    /// <summary>
    /// The list's scroll bar at the list window's left edge: a full 100-pixel bar while all the
    /// entries fit the eight rows, otherwise a half-height bar moving down half of the scroll's
    /// percentage, as the equipment list's bar moves.
    /// </summary>
    public static void ScrollBar(MenuProgram program, int count, int scroll, Action<MenuPacket> add)
    {
        bool fits = count <= Rows;
        int offset = fits ? 0 : scroll * 100 / count / 2;
        MenuEquipScreen.Bar(program, 12, RowTop + offset, fits ? 100 : 50, add);
    }

    /// <summary>Each wearer's cell: a small window at its column from the X table.</summary>
    public static void Frames(MenuProgram program, MenuShopWearer[] shown, Action<MenuPacket> add, uint xTable)
    {
        for (int i = 0; i < shown.Length; i++)
            MenuWindows.Draw(program, new MenuWindow(0, program.Word(xTable + (uint)i * 4), WearerY, WearerSize, WearerSize), add);
    }

    /// <summary>
    /// A list panel built of bars: the entry at <paramref name="glyphs"/> holds the horizontal bar's
    /// glyph and then the vertical bar's, and each of the two tables holds one X and Y halfword
    /// pair per bar.
    /// </summary>
    public static void Panel(MenuProgram program, uint glyphs, uint xs, uint ys, int count, Action<MenuPacket> add)
    {
        int horizontal = program.UHalf(glyphs), vertical = program.UHalf(glyphs + 2);
        for (int i = 0; i < count; i++)
        {
            uint at = (uint)i * 4;
            program.Glyphs.Emit(add, horizontal, program.Half(xs + at), program.Half(xs + at + 2), 4096);
            program.Glyphs.Emit(add, vertical, program.Half(ys + at), program.Half(ys + at + 2), 4096);
        }
    }

    /// <summary>
    /// The wearer marks: a wearer who has the item on gets the marker glyph under the cell.
    /// </summary>
    public static void Marks(MenuProgram program, MenuShopWearer[] shown, Action<MenuPacket> add, uint xTable)
    {
        for (int i = 0; i < shown.Length; i++)
        {
            int x = program.Word(xTable + (uint)i * 4);
            if (shown[i].Wears)
                program.Glyphs.Emit(add, 356, x + WearerSize / 2, WearerY + WearerSize + 2, 4096);
        }
    }

    /// <summary>
    /// Each wearer's portrait, the party slot's glyph (331 onward, where the merchant uploads the
    /// party's portraits), dimmed when the wearer cannot take the item.
    /// </summary>
    public static void Portraits(MenuProgram program, MenuShopWearer[] shown, Action<MenuPacket> add, uint xTable)
    {
        for (int i = 0; i < shown.Length; i++)
        {
            bool admits = shown[i].Admits;
            program.Glyphs.Emit(packet => add(admits ? packet : MenuArcs.Faded(packet, 32)), 331 + i,
                program.Word(xTable + (uint)i * 4), WearerY, 4096);
        }
    }

    /// <summary>
    /// The Gold, the purchase's cost (or the sale's total) and what is left (or what the sale
    /// brings) in the figure places, with the dividing line above the last.
    /// </summary>
    public static void GoldPanel(MenuProgram program, uint gold, uint cost, uint left, Action<MenuPacket> add)
    {
        int costX = program.Word(CostPlace), costY = program.Word(CostPlace + 4);
        add(MenuPacket.Line((costX - 8, costY + 9), (costX + 78, costY + 9), 0xFFFFFF, false));
        Figure(program, gold, program.Word(GoldPlace), program.Word(GoldPlace + 4), add);
        Figure(program, cost, costX, costY, add);
        Figure(program, left, program.Word(LeftPlace), program.Word(LeftPlace + 4), add);
    }

    /// <summary>
    /// The chosen counts: on each row with a count, the chosen glyph, a solid block over the row's
    /// numeral, with the count's two digits on it.
    /// </summary>
    public static void Chosen(MenuProgram program, int glyph, int[] chosen, Action<MenuPacket> add)
    {
        for (int row = 0; row < Rows && row < chosen.Length; row++)
        {
            if (chosen[row] <= 0) continue;
            int top = RowTop + row * RowPitch;
            MenuCharacterPage.Figure(program, (uint)chosen[row], 7, 2, 184, top + 2, true, add);
            program.Glyphs.Emit(add, glyph, 184, top, 4096);
        }
    }

    /// <summary>
    /// One stat change in a wearer's column: three digits, dark grey when the stat falls.
    /// </summary>
    public static void Change(MenuProgram program, int value, bool falls, int x, int y, Action<MenuPacket> add)
        => MenuCharacterPage.Figure(program, (uint)value, 6, 3, x, y, true,
            packet => add(falls ? MenuStatBlock.Dim(packet) : packet));

    /// <summary>One number field of the gold panel, nine columns.</summary>
    private static void Figure(MenuProgram program, uint value, int x, int y, Action<MenuPacket> add)
        => MenuCharacterPage.Figure(program, value, 0, 9, x, y, true, add);

    /// <summary>The command labels' text ids.</summary>
    public static int[] LabelTextIds(MenuProgram program) => program.ByteArray(LabelTexts, Labels);

    /// <summary>
    /// A merchandise id's name: ids are category * 256 plus the item number, the categories being
    /// item, weapon and accessory.
    /// </summary>
    public static byte[] Name(MenuText text, int item) => (item >> 8) switch
    {
        0 => text.ItemName(item & 0xff),
        1 => text.WeaponName(item & 0xff),
        2 => text.AccessoryName(item & 0xff),
        _ => throw new ArgumentOutOfRangeException(nameof(item))
    };

    /// <summary>A merchandise id's shop description.</summary>
    public static byte[] Description(MenuText text, int item) => text.ShopDescription(item >> 8, item & 0xff);

    /// <summary>
    /// The party's wearer table for one merchandise id, one entry per selectable party member in
    /// slot order. Weapons and accessories are admitted by the wearer bit of their record's mask
    /// (one bit per character); with <paramref name="changes"/> each admitted wearer also gets how
    /// its shown attack and defence would move, as CharacterEquipmentCatalog totals them: a weapon
    /// replaces the weapon's power, an accessory takes the first empty slot, else the first.
    /// </summary>
    public static MenuShopWearer[] Wearers(MenuText text, BramezoWorld world, int item, bool changes)
    {
        int category = item >> 8, number = item & 0xff;
        MenuShopWearer[] wearers = new MenuShopWearer[MainMenuState.PartySlots];
        int count = 0;
        for (int slot = 0; slot < MainMenuState.PartySlots && slot < world.Roster.Active.Count; slot++)
        {
            CharacterState member = world.Roster.Active[slot];
            if (!PartyOrganizationState.Selectable(world, member)) continue;
            int bit = 1 << member.Id;
            bool admits = number != 0 && category switch
            {
                1 => (Mask(text.WeaponRecord(number)) & bit) != 0,
                2 => (Mask(text.AccessoryRecord(number)) & bit) != 0,
                _ => false
            };
            bool wears = number != 0 && category switch
            {
                1 => member.WeaponId == number,
                2 => Array.IndexOf(member.Accessories, number) >= 0,
                _ => false
            };
            int attack = 0, defence = 0;
            if (admits && changes)
            {
                if (category == 1)
                    attack = text.WeaponRecord(number)[12] - text.WeaponRecord(member.WeaponId)[12];
                else
                {
                    int replaced = member.Accessories[Math.Max(0, Array.IndexOf(member.Accessories, 0))];
                    ReadOnlySpan<byte> added = text.AccessoryRecord(number), removed = text.AccessoryRecord(replaced);
                    attack = Bonus(added, 128) - Bonus(removed, 128);
                    defence = added[8] + Bonus(added, 64) + Bonus(added, 1)
                        - removed[8] - Bonus(removed, 64) - Bonus(removed, 1);
                }
            }
            wearers[count++] = new MenuShopWearer(member.Id, admits, wears,
                Math.Abs(attack), attack < 0, Math.Abs(defence), defence < 0);
        }
        return wearers[..count];

        // The records' first halfword is the wearer mask.
        static int Mask(ReadOnlySpan<byte> record) => record[0] | record[1] << 8;
        // An accessory's amount (byte 12) counts toward each stat its select bits (byte 13) name.
        static int Bonus(ReadOnlySpan<byte> record, int select) => (record[13] & select) != 0 ? record[12] : 0;
    }

    /// <summary>
    /// Builds the Buy view from the open merchant: up to eight stock rows from the scroll on, the
    /// hovered item's description, stored count and wearers, and the Gold, the basket's cost and
    /// what it leaves.
    /// </summary>
    public static MenuShopBuyView View(BramezoDisc disc, MenuProgram program, ShopState shop, int listTicks)
    {
        BramezoWorld world = shop.Campaign ?? throw new InvalidOperationException("The merchant is not open.");
        MenuText text = MenuText.For(disc);
        ReadOnlySpan<ShopStockEntry> stock = shop.Catalog.Stock;
        uint cost = shop.PurchaseTotal;
        uint left = world.Gold - cost;
        MenuShopRow[] rows = new MenuShopRow[Rows];
        for (int row = 0; row < Rows; row++)
        {
            int entry = shop.Scroll + row;
            // Rows past the stock stay null; List skips them and Chosen counts them as 0.
            if (entry >= stock.Length) break;
            ShopStockEntry merchandise = stock[entry];
            rows[row] = new MenuShopRow(merchandise.Item, (int)merchandise.Price,
                text.Width(Name(text, merchandise.Item)), text.Width(text.Price((int)merchandise.Price)),
                merchandise.Price <= left, shop.Basket[entry]);
        }
        // The hovered entry is scroll plus cursor; past the stock it is item 0, which describes
        // nothing and asks no catalogue.
        int hovered = shop.Scroll + shop.Cursor;
        int item = hovered < stock.Length ? stock[hovered].Item : 0;
        int stored = item == 0 ? 0 : world.Inventory.Quantity(item);
        return new MenuShopBuyView(rows, shop.Cursor, shop.Scroll, stock.Length, listTicks,
            item, item == 0 ? 0 : text.Width(Description(text, item)),
            stored, text.Width(text.Quantity(stored)),
            Wearers(text, world, item, true), world.Gold, cost, left,
            text.Width(BattleInterfaceSource.Entry(BramezoDisc.Unpack(program.Bundle[3]),
                program.Byte(LabelTexts), 254)));
    }
}
