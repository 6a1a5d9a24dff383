namespace Bramezo.Menu;

using System;
using System.Collections.Generic;
using Bramezo.Disc;

/// <summary>One occupied row of the sell list the screen draws.</summary>
/// <param name="Item">The item held.</param>
/// <param name="Held">How many the party holds.</param>
/// <param name="NameWidth">The item's name rendered out, the strip's content width.</param>
/// <param name="QuantityWidth">The count rendered out.</param>
/// <param name="Chosen">How many of it are chosen to sell.</param>
public sealed record MenuShopSellRow(
    int Item,
    int Held,
    int NameWidth,
    int QuantityWidth,
    int Chosen);

/// <summary>
/// Everything the sell screen needs to draw a frame: the rows of what the party can sell,
/// the cursor and scroll over every item it holds, the hovered item's name, price and
/// wearers, the gold, and what the sale brings.
/// </summary>
public sealed record MenuShopSellView(
    MenuShopSellRow[] Rows,
    int Cursor,
    int Scroll,
    int Count,
    int ListTicks,
    int Item,
    int NameWidth,
    int Price,
    int PriceWidth,
    MenuShopWearer[] Shown,
    uint Gold,
    uint Total,
    uint After);

/// <summary>
/// The Sell screen: the same shop panel as Buy (<see cref="MenuShopBuyScreen"/>) with the
/// catalogue swapped for what the party holds, in held order.
/// </summary>
public static class MenuShopSellScreen
{
    /// <summary>The panel's glyphs.</summary>
    public const uint PanelGlyphs = 0x801D2214;

    /// <summary>The panel's left edge.</summary>
    public const uint PanelX = 0x801D2228;

    /// <summary>The panel's top edge.</summary>
    public const uint PanelY = 0x801D2240;

    /// <summary>The chosen glyph, a solid block replacing an item's numeral.</summary>
    public const int ChosenGlyph = 0xe5;

    /// <summary>Draws a complete sell screen through an order table.</summary>
    public static void Draw(MenuProgram program, MenuShopSellView view, MenuOrderTable table)
    {
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        MenuShopBuyScreen.ListCursor(
            program, view.Cursor, view.ListTicks, table.AddElement);
        List(program, view, table.AddElement);
        MenuShopBuyScreen.ScrollBar(
            program, view.Count, view.Scroll, table.AddElement);
        MenuMainScreen.Arc(
            program, 1, packet => table.AddElement(MenuArcs.Faded(packet, 32)), 3, 0x801D1F54);
        MenuWindows.Link(program, table, Windows);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>Draws one entry frame of the screen's own open; past the entry frames it
    /// draws the complete screen and returns true.</summary>
    public static bool Entering(
        MenuProgram program,
        MenuShopSellView view,
        int frame,
        MenuOrderTable table)
    {
        // From EntryFrames on, the complete screen is drawn with the view's own ListTicks.
        if (frame >= MenuShopBuyScreen.EntryFrames)
        {
            Draw(program, view, table);
            return true;
        }
        MenuScreenMatrix matrix = MenuEntry.Matrix(frame, 1);
        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        // Frame 0 draws only the draw mode, arc and backdrop. The list and windows join from frame
        // 1, drawn through the entry matrix.
        if (frame >= 1)
        {
            Action<MenuPacket> add = matrix.Through(table.AddElement);
            // The cursor gets tick 0 while entering, so it holds still until the full screen takes
            // over.
            MenuShopBuyScreen.ListCursor(program, view.Cursor, 0, add);
            // Portraits are capped at Math.Min(frame, 11), so at frame 3 only wearers whose
            // character is below 3 get one and portraits appear as frames pass. Panel and gold
            // stay off while entering. Portraits go straight to the table, so they skip the entry
            // matrix.
            List(program, view, add, Math.Min(frame, 11), false, false, table.AddElement);
            MenuShopBuyScreen.ScrollBar(program, view.Count, view.Scroll, add);
        }
        MenuMainScreen.Arc(
            program, 1, packet => table.AddElement(MenuArcs.Faded(packet, 32)), 3, 0x801D1F54);
        if (frame >= 1)
            MenuWindows.Link(program, table, Windows, matrix);
        MenuMainScreen.Backdrop(table);
        return false;
    }

    /// <summary>The list body — the frames, panel, portraits, rows, and the gold panel — as
    /// standalone packets with no draw mode set. Only wearers whose character is below
    /// <paramref name="portraitsBelow"/> get a portrait; panel, marks and portraits go to
    /// <paramref name="portraits"/> when given.</summary>
    public static void List(
        MenuProgram program,
        MenuShopSellView view,
        Action<MenuPacket> add,
        int portraitsBelow = int.MaxValue,
        bool panel = true,
        bool gold = true,
        Action<MenuPacket> portraits = null)
    {
        MenuShopBuyScreen.Frames(
            program, view.Shown, add, 0x801D21CC);
        if (panel)
        {
            // Panel and marks go to the portraits sink when one is given, otherwise to add.
            MenuShopBuyScreen.Panel(
                program, PanelGlyphs, PanelX, PanelY, 2, portraits ?? add);
            MenuShopBuyScreen.Marks(
                program, view.Shown, portraits ?? add, 0x801D21CC);
        }
        MenuShopBuyScreen.Portraits(
            program, Array.FindAll(view.Shown, wearer => wearer.Character < portraitsBelow),
            portraits ?? add, 0x801D21CC);
        // This always reads eight rows, so Rows must hold at least eight entries. View always
        // builds exactly eight.
        for (int row = 0; row < 8; row++)
        {
            MenuShopSellRow sale = view.Rows[row];
            if (sale is null)
                continue;
            // Rows are 13 apart, so row 0 sits at 50 and row 7 at 141.
            int baseline = 50 + row * 13;
            add(MenuItemsScreen.Strip(
                row, 1, true, sale.NameWidth,
                36, baseline));
            add(MenuItemsScreen.Strip(
                row, 2, true, sale.QuantityWidth,
                140, baseline));
        }
        // Item 0 draws no name or price line.
        if (view.Item != 0)
        {
            add(MenuItemsScreen.Description(
                view.NameWidth, 44,
                18, 0));
            add(MenuItemsScreen.Description(
                view.PriceWidth, 152,
                18, 1));
        }
        if (gold)
        {
            MenuShopBuyScreen.GoldPanel(
                program, view.Gold, view.Total, view.After, add);
        }
        MenuShopBuyScreen.Chosen(
            program, MenuShopSellScreen.ChosenGlyph,
            Array.ConvertAll(view.Rows, row => row?.Chosen ?? 0), add);
    }

    /// <summary>Builds the sell screen's view from the open shop: up to eight rows from the
    /// scroll on, the hovered item's name, price and wearers, and the gold before and after
    /// the sale.</summary>
    public static MenuShopSellView View(BramezoDisc disc, ShopState shop, int listTicks)
    {
        BramezoWorld world = shop.Campaign ?? throw new InvalidOperationException(
            "The merchant is not open.");
        // The sale's amount pages, SellConfirm and SellCancel, still build the sell view. Any other
        // page throws.
        if (shop.Page != ShopPage.Sell
                && shop.Page != ShopPage.SellConfirm
                && shop.Page != ShopPage.SellCancel)
            throw new InvalidOperationException(
                $"The merchant is on page {shop.Page}, not Sell.");
        MenuText text = MenuText.For(disc);
        MenuShopSellRow[] rows = new MenuShopSellRow[8];
        for (int row = 0; row < 8; row++)
        {
            int slot = shop.Scroll + row;
            // Rows past SaleCount stay null. List skips them and Chosen counts them as 0.
            if (slot >= shop.SaleCount)
                break;
            int item = shop.SaleItems[slot];
            int held = shop.SaleRemaining(slot);
            rows[row] = new MenuShopSellRow(
                item, held,
                text.Width(MenuShopBuyScreen.Name(text, item)), text.Width(text.Price(held)),
                shop.SaleQuantities[slot]);
        }
        // The hovered slot is scroll plus cursor, so with scroll 5 and cursor 2 it is slot 7. Past
        // the last sale it yields item 0.
        int subject = shop.Scroll + shop.Cursor;
        int hoveredItem = subject < shop.SaleCount ? shop.SaleItems[subject] : 0;
        MenuShopWearer[] shown = MenuShopBuyScreen.Wearers(
            text, world, hoveredItem, false);
        uint total = shop.SaleTotal;
        // Item 0 means nothing is hovered. Price, name width and price width all stay 0, and the
        // catalogue is never asked.
        int price = hoveredItem == 0 ? 0 : (int)shop.Catalog.Sale(hoveredItem).Price;
        return new MenuShopSellView(
            rows, shop.Cursor, shop.Scroll, shop.SaleCount, listTicks,
            hoveredItem, hoveredItem == 0 ? 0 : text.Width(
                MenuShopBuyScreen.Name(text, hoveredItem)),
            price, hoveredItem == 0 ? 0 : text.Width(text.Price(price)), shown,
            world.Gold, total, world.Gold + total);
    }

    /// <summary>The screen's two windows, shared with the buy screen.</summary>
    public static readonly MenuWindow[] Windows =
    [
        MenuShopBuyScreen.Windows[0], MenuShopBuyScreen.Windows[1],
    ];
}
