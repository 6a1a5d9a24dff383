using System;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>
/// The merchant's questions: the yes/no window over the arc for the amount pages, with the total
/// in question, and the Equipped page's choice of whose accessories to sell. The messages are the
/// menu strings the Gear merchant asks with, three lines each.
/// </summary>
public static class MenuShopQuestionScreen
{
    /// <summary>Leaving a purchase with picks, then confirming it.</summary>
    public const int LeaveBuy = 140, ConfirmBuy = 143;
    /// <summary>Leaving a sale with picks, then confirming it.</summary>
    public const int LeaveSell = 146, ConfirmSell = 149;
    /// <summary>The Equipped page's prompt.</summary>
    public const int EquippedMessage = 152;
    /// <summary>The Equipped choices' column and pitch.</summary>
    public const int ChoiceX = 200, ChoiceY = 36, ChoicePitch = 16;

    /// <summary>The question window, the Gear merchant's.</summary>
    public static readonly MenuWindow QuestionWindow = new(4, 66, 70, 192, 64);

    /// <summary>The message an amount page asks, or null for a page without a question.</summary>
    public static int? Message(ShopPage page) => page switch
    {
        ShopPage.BuyConfirm => ConfirmBuy,
        ShopPage.BuyCancel => LeaveBuy,
        ShopPage.SellConfirm => ConfirmSell,
        ShopPage.SellCancel => LeaveSell,
        _ => null
    };

    /// <summary>
    /// A question: the yes/no cursor, the message's lines, the total in question when given, the
    /// faded arc at the selected entry, the window and the backdrop.
    /// </summary>
    public static void Draw(MenuProgram program, BramezoFont font, int line, bool yes, uint? total, int selection,
        MenuOrderTable table)
    {
        table.AddElement(MenuFileScreen.SmallCursor(program, yes ? 2 : 3,
            MenuShopScreen.QuestionCursorX, MenuShopScreen.QuestionCursorY));
        MenuFileScreen.MessageLines(program, font, line, table.AddElement);
        table.AddElement(MenuPacket.DrawMode());
        if (total is { } value)
            MenuCharacterPage.Figure(program, value, 0, 9, 107, 84, true, table.AddElement);
        MenuMainScreen.Arc(program, selection, packet => table.AddElement(MenuArcs.Faded(packet)),
            MenuShopScreen.Entries, MenuShopScreen.ArcTable);
        MenuWindows.Link(program, table, [QuestionWindow]);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// The Equipped page: the prompt, each choosable character's glyph (334 onward, one per
    /// character, as the party screen draws them) down a column in a window sized to them, the
    /// cursor at the chosen one, over the arc faded at Sell.
    /// </summary>
    public static void Equipped(MenuProgram program, BramezoFont font, int[] characters, int cursor, MenuOrderTable table)
    {
        if (characters.Length > 0)
            MenuMainScreen.CursorAt(program, ChoiceX - 20, ChoiceY + ChoicePitch * cursor, table.AddElement);
        MenuFileScreen.MessageLines(program, font, EquippedMessage, table.AddElement);
        table.AddElement(MenuPacket.DrawMode());
        for (int i = 0; i < characters.Length; i++)
            program.Glyphs.Emit(table.AddElement, 334 + characters[i], ChoiceX, ChoiceY + ChoicePitch * i, 4096);
        MenuMainScreen.Arc(program, MenuShopScreen.Sell, packet => table.AddElement(MenuArcs.Faded(packet)),
            MenuShopScreen.Entries, MenuShopScreen.ArcTable);
        MenuWindows.Link(program, table,
            [new MenuWindow(4, ChoiceX - 8, ChoiceY - 4, 40, Math.Max(1, characters.Length) * ChoicePitch + 8)]);
        MenuMainScreen.Backdrop(table);
    }
}
