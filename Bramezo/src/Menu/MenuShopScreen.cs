using System;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>
/// The merchant's main screen — a three-entry arc (leave, sell, buy) with the cursor and the
/// selected entry's label — and the sell categories unfolded from its Sell entry, with their
/// openings. The merchant overlay's tables follow the Gear merchant's order: the arc, the options
/// lists, the text ids, the label offsets, the question cursor, the cursor places and the wearer
/// table (<see cref="MenuShopBuyScreen.WearerX"/>).
/// </summary>
public static class MenuShopScreen
{
    /// <summary>The arc's glyph pairs, eight bytes an entry.</summary>
    public const uint ArcTable = 0x801D1F54;
    public const int Entries = 3, Leave = 0, Sell = 1, Buy = 2;
    /// <summary>The options lists after the arc, 32 bytes an entry; Sell's holds the categories.</summary>
    public const uint OptionTable = ArcTable + Entries * 8;
    /// <summary>The sell categories: equipped, then the three banks.</summary>
    public const int Categories = 4;
    /// <summary>The arc entries' text ids, one byte each, after the options lists.</summary>
    public const uint ItemTexts = OptionTable + Entries * 32;
    public const int Items = Entries;
    /// <summary>The categories' text ids.</summary>
    public const uint CategoryTexts = ItemTexts + 4;
    /// <summary>The Buy screen's command labels' text ids.</summary>
    public const uint LabelTexts = CategoryTexts + Categories;
    /// <summary>The entries' label offsets from their cursor place, an X and a Y halfword each.</summary>
    public const uint ItemOffsets = LabelTexts + 4;
    /// <summary>The categories' label offsets.</summary>
    public const uint CategoryOffsets = ItemOffsets + Items * 4;
    /// <summary>The question's yes and no cursor places, four words each table.</summary>
    public const uint QuestionCursorX = CategoryOffsets + Categories * 4, QuestionCursorY = QuestionCursorX + 16;
    /// <summary>The cursor places: the three entries, then the four categories.</summary>
    public const uint CursorX = MenuShopBuyScreen.WearerX - 2 * (Items + Categories) * 4,
        CursorY = CursorX + (Items + Categories) * 4;
    /// <summary>The labels' first text row, as MenuVram.MenuTexts places them.</summary>
    public const int ItemRowBase = 2;
    /// <summary>One unfolding step per entry and a last one with every glyph in place.</summary>
    public const int UnfoldSteps = Entries + 1;
    /// <summary>Two frames a step.</summary>
    public const int OpeningFrames = 2 * UnfoldSteps;

    /// <summary>
    /// One label strip: text <paramref name="index"/> of the ids at <paramref name="texts"/>, as
    /// wide as its text, at the place plus the index's offset, from the label rows MenuVram.MenuTexts
    /// uploaded with <paramref name="rowBase"/>.
    /// </summary>
    public static MenuPacket TextItem(MenuProgram program, BramezoFont font, int index, uint texts, uint offsets,
        int rowBase, int x, int y)
    {
        int width = MenuFileScreen.MessageWidth(program, font, program.Byte(texts + (uint)index));
        uint offset = offsets + (uint)index * 4;
        return MenuStatusScreen.Strip(index, rowBase, width, x + program.Half(offset), y + program.Half(offset + 2));
    }

    /// <summary>The main screen at rest: the selected entry's label and the cursor at its place,
    /// the arc (undimmed on arriving back from another page) and the backdrop.</summary>
    public static void Main(MenuProgram program, BramezoFont font, int selection, MenuOrderTable table, bool undimmed = false)
    {
        table.AddElement(TextItem(program, font, selection, ItemTexts, ItemOffsets, ItemRowBase,
            program.Word(CursorX + (uint)selection * 4), program.Word(CursorY + (uint)selection * 4)));
        MenuMainScreen.Cursor(program, selection, table.AddElement, CursorX, CursorY);
        MenuMainScreen.Arc(program, selection,
            undimmed ? packet => table.AddElement(MenuArcs.Undimmed(packet)) : (Action<MenuPacket>)table.AddElement, Entries, ArcTable);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// The merchant's opening: the arc unfolds one step every two frames; past the opening frames
    /// the main screen is drawn whole and true returned.
    /// </summary>
    public static bool Opening(MenuProgram program, BramezoFont font, int selection, int frame, MenuOrderTable table)
    {
        if (frame > OpeningFrames) { Main(program, font, selection, table); return true; }
        table.AddElement(MenuPacket.DrawMode());
        MenuMainScreen.ArcUnfold(program, Math.Min(frame / 2 + 1, UnfoldSteps), UnfoldSteps, table.AddElement, Entries, ArcTable);
        MenuMainScreen.Backdrop(table);
        return false;
    }

    /// <summary>
    /// The categories unfolding from the Sell entry over the faded arc, one more every four frames;
    /// past them the categories are drawn at rest and true returned.
    /// </summary>
    public static bool CategoriesOpening(MenuProgram program, BramezoFont font, int category, int frame, MenuOrderTable table)
    {
        if (frame > MenuArcs.OptionFrames(Categories)) { SellCategories(program, font, category, table); return true; }
        table.AddElement(MenuPacket.DrawMode());
        MenuMainScreen.Arc(program, Sell, packet => table.AddElement(MenuArcs.Faded(packet)), Entries, ArcTable);
        MenuArcs.OptionsUnfold(program, OptionTable + Sell * 32, frame, table.AddElement);
        MenuMainScreen.Backdrop(table);
        return false;
    }

    /// <summary>
    /// The categories at rest over the faded arc, the selected one lit. Without
    /// <paramref name="overlay"/> the cursor and label are left off, as on the frame a sell list is
    /// left back to them.
    /// </summary>
    public static void SellCategories(MenuProgram program, BramezoFont font, int category, MenuOrderTable table, bool overlay = true)
    {
        if (overlay)
        {
            int place = Items + category;
            table.AddElement(TextItem(program, font, category, CategoryTexts, CategoryOffsets, ItemRowBase,
                program.Word(CursorX + (uint)place * 4), program.Word(CursorY + (uint)place * 4)));
            MenuMainScreen.Cursor(program, place, table.AddElement, CursorX, CursorY);
        }
        else table.AddElement(MenuPacket.DrawMode());
        MenuMainScreen.Arc(program, Sell, packet => table.AddElement(MenuArcs.Faded(packet)), Entries, ArcTable);
        MenuArcs.Options(program, 0, Sell, category, Categories, table.AddElement, OptionTable);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>The arc entries' text ids.</summary>
    public static int[] ItemTextIds(MenuProgram program) => program.ByteArray(ItemTexts, Items);

    /// <summary>The categories' text ids.</summary>
    public static int[] CategoryTextIds(MenuProgram program) => program.ByteArray(CategoryTexts, Categories);
}
