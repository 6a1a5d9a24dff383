/*
 * Builds the ordering-table packets for the Gear merchant's list screens: the entrance and exit,
 * the Buy/Tune list, the Sell page, and the question and receipt windows. The timing methods
 * (Entering, FuelEntering, Ticks) all derive their schedule from EntryFrames. EntryFrames
 * simulates a fresh MenuGearShopDecorations until it opens, so a frame number alone decides the
 * phase. View turns a GearShopState into a MenuGearShopListView of rows, widths, prices and pilot
 * fits, and Draw and List then emit packets from that view in a fixed order. Between, Draw,
 * Question, Paid and Sale each finish with the decorations and glyph 358 at the same place.
 */
using System;
using System.Collections.Generic;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>The shared Gear merchant frame.</summary>
public static class MenuGearShopListScreen
{
    /// <summary>The Fight and Tune command labels.</summary>
    public const uint LabelTexts = 0x801D6A2C;
    /// <summary>Both command labels.</summary>
    public const int Labels = 2;
    /// <summary>The first command-label gauge slot.</summary>
    public const int LabelRowBase = Labels;

    /// <summary>The pilot frame X.</summary>
    public const uint PilotX = 0x801D6C44;
    /// <summary>The list panel glyph extents.</summary>
    public const uint PanelGlyphs = 0x801D6D08;
    /// <summary>Their HBFs.</summary>
    public const uint PanelX = 0x801D6D14;
    /// <summary>Their VBFs.</summary>
    public const uint PanelY = 0x801D6D3C;
    /// <summary>The Gold figure place.</summary>
    public const uint GoldPlace = 0x801D6D64;
    /// <summary>The cost figure place.</summary>
    public const uint CostPlace = 0x801D6D6C;
    /// <summary>The left figure place.</summary>
    public const uint LeftPlace = 0x801D6D74;
    /// <summary>Every list screen has eight name/cost rows.</summary>
    public const int Rows = 8;

    /// <summary>The frames the closing takes.</summary>
    public const int LeavingFrames = 2;
    /// <summary>The frames the portraits take to sweep in.</summary>
    public const int PortraitFrames = 11;
    /// <summary>The question cursor X.</summary>
    public const uint QuestionCursorX = 0x801D6A60;
    /// <summary>The question cursor Y.</summary>
    public const uint QuestionCursorY = 0x801D6A70;
    /// <summary>The purchase receipt display.</summary>
    public const int PaidFrames = 2;
    /// <summary>The Sell panel glyph extents.</summary>
    public const uint SalePanelGlyphs = 0x801D6D10;
    /// <summary>Their HBFs.</summary>
    public const uint SalePanelX = 0x801D6D34;
    /// <summary>Their VBFs.</summary>
    public const uint SalePanelY = 0x801D6D5C;

    /// <summary>The question window.</summary>
    public static readonly MenuWindow QuestionWindow = new(4, 66, 70, 192, 64);
    /// <summary>The fuel receipt window.</summary>
    public static readonly MenuWindow FuelWindow = new(5, 162, 166, 96, 20);

    /// <summary>The visible frames the decorations need to open before the list appears.</summary>
    public static int EntryFrames(MenuProgram program, int entry)
    {
        // A new decorations object is ticked here, not the caller's, so the count depends only on
        // program and entry and can be recomputed every frame without advancing the live
        // decorations.
        MenuGearShopDecorations blips = new();
        blips.Start();
        int frame = 0;
        // The decorations open in two stages, the first blip reaching state 2 and then the box
        // reaching state 2; the 1000-frame cap applies to both loops together, so a stage that
        // never finishes ends the search.
        while (blips.Blips[0] != 2 && frame < 1000)
        {
            blips.Tick(program, entry, static (_, high) => high);
            frame++;
        }
        while (blips.Box != 2 && frame < 1000)
        {
            blips.Tick(program, entry, static (_, high) => high);
            frame++;
        }
        // Reaching the cap in either loop means the decorations never opened, which is reported
        // instead of returning a count.
        if (frame >= 1000)
            throw new InvalidOperationException("The Gear merchant's decorations never open.");
        // One frame is added past the last tick; for example, if the blip needs 5 ticks and the
        // box 3 more, frame is 8 and the list starts on frame 9.
        return frame + 1;
    }
    /// <summary>The list screen's entrance: the decorations open, then the portraits
    /// sweep in as the ordinary list.</summary>
    public static bool Entering(MenuProgram program, BramezoFont font, MenuGearShopView main, MenuGearShopDecorations decorations,
        Func<MenuGearShopListView> list, int frame, MenuOrderTable table, int entry)
        => Entering(program, main, decorations,
            portraits => Draw(program, list(), table, portraits), frame, table, entry);

    /// <summary>The entrance around any list frame.</summary>
    public static bool Entering(MenuProgram program, MenuGearShopView main,
        MenuGearShopDecorations decorations, Action<int> draw,
        int frame, MenuOrderTable table, int entry)
    {
        // With before = 9: frames 0 to 7 draw Between with label marks, frame 8 draws it without
        // marks, frames 9 to 19 sweep portraits 1 to 11, and frame 20 onward draws the finished
        // list and returns true.
        int before = EntryFrames(program, entry);
        if (frame >= before + PortraitFrames)
        {
            // int.MaxValue makes every portrait pass the filter and turns on the final-only panels
            // in List and Sale.
            draw(int.MaxValue);
            return true;
        }
        if (frame >= before)
        {
            // The portrait limit starts at 1 on the first list frame and grows by one per frame,
            // so characters with a lower id appear sooner.
            draw(frame - before + 1);
            return false;
        }
        // Marks are dropped only on the last frame before the list appears.
        Between(program, main, decorations,
            frame < before - 1, table);
        return false;
    }
    /// <summary>Closing the list screen back into the merchant's main screen.</summary>
    public static bool Leaving(MenuProgram program, BramezoFont font, MenuGearShopView main,
        MenuGearShopDecorations decorations, int frame, bool marks, MenuOrderTable table,
        bool listed = true)
    {
        // While frame is 0 to LeavingFrames the main screen gets the closing frame number, or
        // LeavingFrames itself when the list was not shown; after that it gets null. For example,
        // frames 0, 1 and 2 pass 0, 1 and 2, and frame 3 passes null and returns true.
        MenuGearShopScreen.Main(program, font, main, table, decorations,
            frame <= LeavingFrames ? listed ? frame : LeavingFrames : null, marks);
        return frame > LeavingFrames;
    }
    /// <summary>The list ticks elapsed during the entrance.</summary>
    public static int Ticks(MenuProgram program, int entry, int frame)
    {
        int before = EntryFrames(program, entry);
        // Ticks stay 0 before the list, are clamped to 1 through the whole portrait sweep, then
        // count up; with before = 9, frames 9 to 20 give 1 and frame 21 gives 2.
        return frame < before ? 0
            : Math.Max(1, frame - before - PortraitFrames + 1);
    }
    /// <summary>The frame before the list appears: optional label marks, arc, and decorations.</summary>
    private static void Between(MenuProgram program, MenuGearShopView main,
        MenuGearShopDecorations decorations, bool marks, MenuOrderTable table)
    {
        // The draw mode is added before the glyphs, so it sits in the same order relative to them
        // as on the list screen.
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        // Glyphs 356 and 357 take their positions from consecutive 4-byte words starting at the
        // table address, one per command label.
        if (marks) for (int slot = 0; slot < Labels; slot++)
            program.Glyphs.Emit(table.AddElement, 356 + slot,
                program.Word(0x801D6FD0 + (uint)slot * 4), 100);
        // The arc uses the main screen's cursor, so it stays where the main screen left it until
        // the list takes over.
        MenuMainScreen.Arc(program, main.Cursor, packet => table.AddElement(MenuArcs.Faded(packet)));
        decorations.Draw(program, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 358, 0x108, 24);
    }
    /// <summary>The visible merchant list in the command menu's record order.</summary>
    public static void Draw(MenuProgram program, MenuGearShopListView view,
        MenuOrderTable table, int portraitsBelow = int.MaxValue)
    {
        // The label strip uses item 1 for Tune and 0 for Fight, with the texture width and the
        // on-screen width measured separately in View.
        table.AddElement(Label(view.Tune ? 1 : 0, view.LabelWidth,
            view.FirstLabelWidth));

        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        // The list cursor animates from the tick count that Ticks supplies during the entrance.
        MenuShopBuyScreen.ListCursor(program, view.Cursor, view.ListTicks, table.AddElement);

        List(program, view, table.AddElement, portraitsBelow);
        MenuShopBuyScreen.ScrollBar(program, view.Count, view.Scroll, table.AddElement);

        // The arc position follows the command: 3 for Tune, 2 otherwise.
        MenuMainScreen.Arc(program, view.Tune ? 3 : 2,
            packet => table.AddElement(MenuArcs.Faded(packet)));

        // The windows are linked after the list contents, so the contents come before the frames
        // in the table.
        MenuWindows.Link(program, table, Windows(view.Tune));
        view.Decorations.Draw(program, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 358, 0x108, 24);
    }
    /// <summary>The list, header, and command windows.</summary>
    public static MenuWindow[] Windows(bool tune) => [
        new MenuWindow(2, 12, 42, 196 - (tune ? 20 : 0), 116, true, 4, true),
        new MenuWindow(3, 32, 14, 252, 20),
        new MenuWindow(5,
            tune ? 200 : 224, 122, tune ? 112 : 64, 36)];
    /// <summary>A command label strip.</summary>
    public static MenuPacket Label(int item, int width, int edge)
    {
        // Fight's label starts at x 236 and Tune's at 206, so the two labels line up differently
        // in the command window of each width.
        int left = item == 0 ? 236 : 206;
        ReadOnlySpan<(int X, int Y)> position = [(left, 126), (left + edge, 126),
            (left, 139), (left + edge, 139)];
        ReadOnlySpan<(int U, int V)> coordinate = [(0, 0), (width, 0), (0, 13),
            (width, 13)];
        // item & 1 picks CLUT x 0 or 16 in row 465. For example, item 1 with edge 70 draws a quad
        // from (206,126) to (276,139) sampling width by 13 texels.
        return MenuPacket.TexturedQuad(position, coordinate,
            MenuPacket.Clut((item & 1) * 16, 465), MenuPacket.Page(0, 0, 320, 0),
            rgb: 0x808080, semi: false, raw: false);
    }

    /// <summary>A left-side question window over an optional Gold receipt.</summary>
    public static void Question(MenuProgram program, BramezoFont font, int entry,
        GearShopQuestion question, MenuGearShopDecorations decorations,
        MenuOrderTable table, uint? gold = null, int windowCalls = int.MaxValue,
        bool text = true, bool cursor = true)
    {
        // The small cursor is drawn only when the question has one and the caller allows it; glyph
        // 2 marks Yes and glyph 3 No.
        if (question.Cursor && cursor)
            table.AddElement(MenuFileScreen.SmallCursor(program,
                question.Yes ? 2 : 3,
                QuestionCursorX, QuestionCursorY));
        if (text)
            MenuFileScreen.MessageLines(program, font, question.Message, table.AddElement);

        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        // The total moves from (107,84) to (83,100) when a Gold receipt is shown, and it is hidden
        // while the text is.
        if (question.Total is { } total && text)
            Figure(program, total, gold == null ? 107 : 83,
                gold == null ? 84 : 100, table.AddElement);
        if (gold != null)
        {
            // The Gold figure and glyph 16 to its right form the fuel receipt inside FuelWindow.
            Figure(program, gold.Value, 170, 174, table.AddElement);
            program.Glyphs.Emit(table.AddElement, 16, 242, 174);
        }

        MenuMainScreen.Arc(program, entry, packet => table.AddElement(MenuArcs.Faded(packet)));

        // windowCalls 0 draws no question window, any value below the opening step count draws a
        // partly grown window, and anything larger, including the default, draws the full window;
        // the fuel window is added only with a Gold value.
        List<MenuWindow> windows = [];
        int steps = MenuWindows.OpeningCalls(QuestionWindow);
        if (windowCalls > 0) windows.Add(windowCalls < steps
            ? MenuWindows.Grown(QuestionWindow, windowCalls) : QuestionWindow);
        if (gold != null) windows.Add(FuelWindow);
        MenuWindows.Link(program, table, windows);
        decorations.Draw(program, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 358, 0x108, 24);
    }

    /// <summary>The question over the fuel receipt: the question window grows first,
    /// then its text and the receipt appear.</summary>
    public static bool FuelEntering(MenuProgram program, BramezoFont font,
        MenuGearShopView main, MenuGearShopDecorations decorations, GearShopQuestion question,
        uint gold, int frame, MenuOrderTable table, int entry)
    {
        // One frame earlier than Entering's list start, so the question begins on what would have
        // been the last marks-free Between frame.
        int before = EntryFrames(program, entry) - 1;
        int steps = MenuWindows.OpeningCalls(QuestionWindow);
        if (frame < before)
        {
            Between(program, main, decorations,
                true, table);
            return false;
        }
        int elapsed = frame - before;
        // With steps = 4: elapsed 0 to 4 grows the window without text, 5 and 6 add the text and
        // receipt without the cursor, and from 7 on the full question is drawn and the entrance
        // reports done.
        if (elapsed >= steps + 3)
        {
            Question(program, font, main.Cursor, question, decorations, table, gold);
            return true;
        }
        Question(program, font, main.Cursor, question, decorations, table, gold,
            elapsed, elapsed > steps, cursor: false);
        return false;
    }
    /// <summary>The purchase receipt with the remaining Gold.</summary>
    public static void Paid(MenuProgram program, int entry, MenuGearShopDecorations decorations,
        uint gold, MenuOrderTable table)
    {
        // The same receipt layout as the Gold part of Question, but with only the fuel window and
        // no question.
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        Figure(program, gold, 170, 174, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 16, 242, 174);
        MenuMainScreen.Arc(program, entry, packet => table.AddElement(MenuArcs.Faded(packet)));
        MenuWindows.Link(program, table, [FuelWindow]);
        decorations.Draw(program, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 358, 0x108, 24);
    }

    /// <summary>The Gear merchant's Sell page for any supported part kind.</summary>
    public static void Sale(MenuProgram program, GearShopState shop,
        MenuGearShopDecorations decorations, int listTicks, BramezoDisc disc,
        MenuOrderTable table, int portraitsBelow = int.MaxValue)
    {
        // Only the finished frame draws the panel and Gold panel; during the portrait sweep they
        // are left out.
        bool final = portraitsBelow == int.MaxValue;
        // Sale requires an open sale and throws rather than drawing an empty page.
        GearShopSale sale = shop.Sale ?? throw new InvalidOperationException(
            "The Gear merchant shows no sale.");
        MenuText text = MenuText.For(disc);
        BramezoWorld campaign = shop.Campaign;

        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));

        MenuShopBuyScreen.ListCursor(program, sale.Cursor, listTicks, table.AddElement);

        int item = sale.CursorItem;
        // Stat changes are not computed for selling, so the wearers carry only fit and wear.
        MenuShopWearer[] wear = Array.ConvertAll(Pilots(shop, sale.Kind, item, false),
            p => new MenuShopWearer(p.Character, p.Admits, p.Wears));

        MenuShopBuyScreen.Frames(program, wear, table.AddElement, PilotX);

        if (final) MenuShopBuyScreen.Panel(program, SalePanelGlyphs, SalePanelX,
            SalePanelY, 2, table.AddElement);
        MenuShopBuyScreen.Marks(program, wear, table.AddElement, PilotX);

        MenuShopBuyScreen.Portraits(program, Array.FindAll(wear, p =>
            p.Character < portraitsBelow), table.AddElement, PilotX);

        // Rows past the end of the items keep a chosen count of 0.
        int[] chosen = new int[Rows];
        for (int i = 0; i < Rows; i++)
        {
            int entry = sale.Scroll + i;
            // The loop stops at the end of the items, so a short list leaves its lower rows empty.
            if (entry >= sale.Items.Length) break;

            // Rows are 13 pixels apart from y 50, so row 7 sits at y 141; names go at x 36 and
            // held counts at x 140.
            int y = 50 + i * 13;
            table.AddElement(MenuItemsScreen.Strip(i, 1,
                true, text.Width(text.GearPartName(sale.Kind, sale.Items[entry])),
                36, y));
            table.AddElement(MenuItemsScreen.Strip(i, 2, true,
                text.Width(text.Price(sale.Held[entry])), 140, y));
            chosen[i] = sale.Chosen[entry];
        }

        // Item 0 means nothing is under the cursor, and then no name or sale price is described.
        if (item != 0)
        {
            table.AddElement(MenuItemsScreen.Description(text.Width(
                text.GearPartName(sale.Kind, item)), 44, 18, 0));
            table.AddElement(MenuItemsScreen.Description(text.Width(text.Price(
                (int)shop.SalePrice(sale.Kind, item))), 152, 18, 1));
        }

        // The Sell panel uses the Fight layout with a zero trade-in, the sale total as cost and
        // the after-sale amount as what is left.
        if (final) GoldPanel(program, false, campaign.Gold, sale.Total, 0, sale.After,
            table.AddElement);
        MenuShopBuyScreen.Chosen(program, 229, chosen, table.AddElement);
        MenuShopBuyScreen.ScrollBar(program, sale.Items.Length, sale.Scroll,
            table.AddElement);

        MenuMainScreen.Arc(program, 1,
            packet => table.AddElement(MenuArcs.Faded(packet)));

        // Only the list and header windows are linked; the Sell page has no command window.
        MenuWindows.Link(program, table, [Windows(false)[0], Windows(false)[1]]);
        decorations.Draw(program, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 358, 0x108, 24);
    }

    /// <summary>Pilot frames, shared colours, previews, marks, and portraits.</summary>
    public static void List(MenuProgram program, MenuGearShopListView view,
        Action<MenuPacket> add, int portraitsBelow = int.MaxValue)
    {
        // As in Sale, the panel and Gold panel appear only once every portrait is allowed.
        bool final = portraitsBelow == int.MaxValue;
        MenuShopWearer[] shown = Array.ConvertAll(view.Shown,
            pilot => new MenuShopWearer(pilot.Character, pilot.Admits,
                pilot.Wears, pilot.Attack, pilot.AttackFalls,
                pilot.Defence, pilot.DefenceFalls));

        MenuShopBuyScreen.Frames(program, shown, add, PilotX);

        int mode = view.Tune ? 1 : 0;
        // The Tune panel reads the next entry of each table: glyph extents 4 bytes on, X and Y
        // tables 16 bytes on.
        if (final) MenuShopBuyScreen.Panel(program, PanelGlyphs + (uint)mode * 4,
            PanelX + (uint)mode * 16, PanelY + (uint)mode * 16, 4, add);
        MenuShopBuyScreen.Marks(program, shown, add, PilotX);

        MenuShopBuyScreen.Portraits(program, Array.FindAll(shown,
            p => p.Character < portraitsBelow), add, PilotX);

        for (int i = 0; i < Rows; i++)
        {
            MenuGearShopRow? row = view.Rows[i];
            // A null row is an empty item or a slot past the end of the list, so nothing is drawn
            // there.
            if (row is null) continue;

            int y = 50 + i * 13;
            add(MenuItemsScreen.Strip(i, 1, row.Bright,
                row.NameWidth, 36, y));
            add(MenuItemsScreen.Strip(i, 2, row.Bright,
                row.PriceWidth, 140, y));
        }

        // Tune shows the currently fitted part's name in slot 9 beside the command window.
        if (view.Tune) add(MenuItemsScreen.Strip(9,
            1, true, view.PresentWidth, 212, 142));
        if (view.Item != 0) add(MenuItemsScreen.Description(view.DescriptionWidth,
            44, 18, 0));
        // The stored quantity occupies slot 9's second strip and appears only outside Tune, as
        // View sets it.
        if (view.StoredShown) add(MenuItemsScreen.Strip(9,
            2, true, view.StoredWidth, 248, 142));
        if (final) GoldPanel(program, view, add);
        // Empty rows count as 0 chosen.
        MenuShopBuyScreen.Chosen(program, 241,
            Array.ConvertAll(view.Rows, row => row?.Chosen ?? 0), add);
        for (int i = 0; i < view.Shown.Length; i++)
        {
            MenuGearShopPilot pilot = view.Shown[i];
            // Stat arrows appear only for pilots who can take the part and only for kinds 3 and
            // up; pilot i sits at x 73 + 26i, so the third is at x 125, with attack at y 190 and
            // defence at y 198.
            if (pilot.Admits && view.Kind >= 3)
            {
                MenuShopBuyScreen.Change(program, pilot.Attack, pilot.AttackFalls,
                    73 + 26 * i, 190, add);
                MenuShopBuyScreen.Change(program, pilot.Defence, pilot.DefenceFalls,
                    73 + 26 * i, 198, add);
            }
        }
    }
    /// <summary>The Gold, Cost, and Left panel of a list view.</summary>
    public static void GoldPanel(MenuProgram program, MenuGearShopListView view, Action<MenuPacket> add)
        => GoldPanel(program, view.Tune, view.Gold, view.Cost, view.TradeIn, view.Left, add);

    /// <summary>The Gold, Cost, and Left panel; Tune adds the trade-in figure.</summary>
    public static void GoldPanel(MenuProgram program, bool tune, uint gold,
        uint cost, uint tradeIn, uint left, Action<MenuPacket> add)
    {
        // In Tune every figure moves 16 pixels left, and cost and left also move up, to make room
        // for the trade-in figure.
        int mode = tune ? 1 : 0;
        int costX = program.Word(CostPlace), panelY = program.Word(0x801D6D70);
        // A white rule 86 pixels long, from costX - 8 to costX + 78, runs under the cost figure at
        // panelY + 9, or panelY + 1 in Tune.
        add(MenuPacket.Line((costX - 8 - 16 * mode, panelY + 9 - 8 * mode),
            (costX + 78 - 16 * mode, panelY + 9 - 8 * mode), 0xFFFFFF, false));
        Figure(program, gold, program.Word(GoldPlace) - 16 * mode,
            program.Word(0x801D6D68) - 16 * mode, add);
        Figure(program, cost, costX - 16 * mode, panelY - 16 * mode, add);
        Figure(program, left, program.Word(LeftPlace) - 16 * mode,
            program.Word(0x801D6D78) - 8 * mode, add);
        // The trade-in sits at panelY - 8, between the cost at panelY - 16 and the rule at panelY
        // + 1.
        if (tune) Figure(program, tradeIn, costX - 16, panelY - 8, add);
    }

    /// <summary>One number field.</summary>
    private static void Figure(MenuProgram program, uint value, int x, int y,
        Action<MenuPacket> add)
        => MenuCharacterPage.Figure(program, value, 0, 9, x, y, true, add);

    /// <summary>
    /// Measures a command label by reading its text id byte at LabelTexts + item, fetching that
    /// entry from the unpacked bundle 3 through BattleInterfaceSource.Entry, and returning the text
    /// width.
    /// </summary>
    private static int LabelWidth(MenuProgram program, MenuText text, int item)
        => text.Width(BattleInterfaceSource.Entry(BramezoDisc.Unpack(program.Bundle[3]),
            program.Byte(LabelTexts + (uint)item), 254));

    /// <summary>The command labels' text ids.</summary>
    public static int[] LabelTextIds(MenuProgram program) => program.ByteArray(LabelTexts, Labels);

    /// <summary>Builds the merchant's list view.</summary>
    public static MenuGearShopListView View(BramezoDisc disc, MenuProgram program,
        GearShopState shop, MenuGearShopDecorations decorations, int listTicks)
    {
        // A view needs both an open campaign and a list; either missing throws.
        BramezoWorld campaign = shop.Campaign ?? throw new InvalidOperationException("The Gear merchant is not open.");
        GearShopList list = shop.List ?? throw new InvalidOperationException("The Gear merchant shows no list.");
        MenuText text = MenuText.For(disc);
        MenuGearShopRow?[] rows = new MenuGearShopRow?[8];
        _ = shop.Equipment;
        for (int i = 0; i < 8; i++)
        {
            // The same scroll window as Sale: eight entries from the scroll offset, stopping at
            // the end.
            int entry = list.Scroll + i;
            if (entry >= list.Items.Length) break;
            int item = list.Items[entry];
            // Blank entries stay null, and List skips them.
            if (item != 0)
            {
                int price = shop.Price((GearPartKind)list.Kind, item);
                // A row is bright when it is affordable, against current Gold in Tune and against
                // the remaining amount otherwise, and for kinds below 3 also fits the pilot's
                // gear. For example, 500 left and a 600 price gives a dim row.
                bool admits = (list.Tune ? campaign.Gold : list.Left) >= (uint)price
                    && (list.Kind >= 3
                        || shop.Admits((GearPartKind)list.Kind, item, shop.Pilot.Gear.Id));
                rows[i] = new MenuGearShopRow(list.Kind, item, price,
                    text.Width(text.GearPartName(list.Kind, item)),
                    text.Width(text.Price(price)), admits, list.Chosen[entry]);
            }
        }
        int selected = list.CursorItem;
        MenuGearShopPilot[] pilots = Pilots(shop, list.Kind, selected);
        // The stored count is looked up only for kinds 3 and up with an item under the cursor.
        int owned = selected == 0 || list.Kind < 3 ? 0
            : shop.Stored((GearPartKind)list.Kind, selected);
        // The description width is 0 without an item, the stored quantity is shown only outside
        // Tune, and the present part's width is measured only in Tune.
        return new MenuGearShopListView(list.Tune, rows, list.Cursor, list.Scroll,
            list.Items.Length, listTicks, list.Kind, selected,
            selected == 0 ? 0 : text.Width(text.GearPartDescription(list.Kind, selected)),
            !list.Tune, text.Width(text.Quantity(owned)),
            list.Tune ? text.Width(text.GearPartName(list.Kind,
                shop.Present((GearPartKind)list.Kind))) : 0,
            pilots, campaign.Gold, list.Cost, list.TradeIn, list.Left,
            LabelWidth(program, text, list.Tune ? 1 : 0), LabelWidth(program, text, 0),
            decorations);
    }

    /// <summary>Each listed pilot's fit and stat changes for an item.</summary>
    public static MenuGearShopPilot[] Pilots(GearShopState shop, int kind, int item,
        bool changes = true)
    {
        // Pilots come in the order shop.Listed returns them, and that order sets each frame's
        // position in List.
        List<MenuGearShopPilot> pilots = [];
        foreach (CharacterState pilot in shop.Listed())
        {
            int gear = pilot.Gear.Id;
            // Item 0 fits and is worn by nobody.
            bool admits = item != 0 && shop.Admits((GearPartKind)kind, item, gear);
            // Stat changes are asked for only when the pilot can take the part, the kind is 3 or
            // more and changes are wanted; otherwise all four values are zero and false.
            bool wears = item != 0 && shop.Wears((GearPartKind)kind, item, pilot);
            (int attack, bool attackFalls, int defence, bool defenceFalls) =
                admits && kind >= 3 && changes
                    ? shop.Changes((GearPartKind)kind, item, pilot) : (0, false, 0, false);
            pilots.Add(new MenuGearShopPilot(pilot.Id, gear, admits, wears,
                attack, attackFalls, defence, defenceFalls));
        }
        return [.. pilots];
    }
}
