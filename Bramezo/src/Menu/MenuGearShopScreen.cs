/*
 * Draws the Gear shop menu into a MenuOrderTable, one call per frame. Main draws the four-entry
 * arc, the cursor with either the item or option text, the two marks and the static panel; Opening
 * and OptionsOpening draw the unfolding animations and call Main instead once their frames run
 * out, returning true only then. View turns GearShopState into the view model. The uint constants
 * are locations read through program.Word, Half, UHalf and ByteArray.
 */
using System;
using Bramezo.Disc;

namespace Bramezo.Menu;

/// <summary>The Gear shop's browsing view model.</summary>
public sealed record MenuGearShopView(int Cursor, int Gear, uint Hp, uint MaxHp, uint Fuel,
    uint MaxFuel, uint Weight, int? Option = null, bool ArcUndimmed = false);

/// <summary>The Gear Shop UI: the main view, its opening and the opening of the options window.</summary>
public static class MenuGearShopScreen
{
    public const uint ArcTable = 0x801D6980;
    public const uint CursorX = 0x801D6BFC;
    public const uint CursorY = 0x801D6C20;
    /// <summary>
    /// Cursor position tables list these four entries first, so option cursors are indexed from
    /// Entries upward.
    /// </summary>
    public const int Entries = 4;
    public const int Buy = 2;
    public const uint ItemTexts = 0x801D6A20;
    public const uint ItemOffsets = 0x801D6A30;
    public const int Items = 4;
    public const int ItemRowBase = 2;
    public const uint MarkX = 0x801D6FD0;
    public const uint Labels = 0x801D708C;
    public const uint LabelX = 0x801D70A8;
    public const uint LabelY = 0x801D70C4;
    public const uint Figures = 0x801D70E0;
    public const int NameX = 384, NameY = 72, NameWords = 40;
    /// <summary>
    /// Each entry owns OptionPlaces records of 8 bytes, so an entry's block starts at entry * 32; a
    /// record whose first word is 0xFFFF ends the list.
    /// </summary>
    public const uint OptionTable = 0x801D69A0;
    public const uint OptionTexts = 0x801D6A24;
    public const uint OptionOffsets = 0x801D6A40;
    public const int OptionPlaces = 4;
    public const int TuneUp = 3;
    public const int UnfoldSteps = 5;

    /// <summary>
    /// Counts records up to the first 0xFFFF word, capped at OptionPlaces; for example, if entry
    /// 1's third record at +48 is 0xFFFF, the result is 2.
    /// </summary>
    public static int OptionCount(MenuProgram program, int entry)
    {
        int count = 0;
        for (; count < OptionPlaces && program.Word(OptionTable + (uint)(entry * 8 * OptionPlaces + count * 8)) != ushort.MaxValue; count++) { }
        return count;
    }

    public static void Main(MenuProgram program, BramezoFont font, MenuGearShopView view, MenuOrderTable table, MenuGearShopDecorations decorations = null, int? returning = null, bool marks = true)
    {
        // A returning value below Buy draws only a faded arc and the panel. A null returning fails
        // this test and takes the full path.
        if (returning is < Buy)
        {
            table.AddElement(MenuPacket.DrawMode());
            MenuMainScreen.Arc(program, view.Cursor, packet => table.AddElement(MenuArcs.Faded(packet)), Entries, ArcTable);
            if (decorations is { Linked: true }) decorations.Draw(program, table.AddElement);
            else Panel(program, view, table.AddElement);
            program.Glyphs.Emit(table.AddElement, 0x166, 0x108, 0x18, 0x1000);
            return;
        }
        // When returning to Buy, only the cursor is moved to the option's slot, with no text item.
        if (returning == Buy && view.Option is int buy)
        {
            MenuMainScreen.Cursor(program, buy + Entries, table.AddElement, CursorX, CursorY);
        }
        else if (view.Option is int option)
        {
            // TuneUp reads the second group of option texts (byte offset 4, offset table +16). The
            // option's cursor slot is option + 4; for example, option 1 reads CursorX + 20 and
            // CursorY + 20.
            int row = view.Cursor == TuneUp ? 4 : 0, value = option + 4;
            table.AddElement(MenuShopScreen.TextItem(program, font, option, OptionTexts + (uint)row, OptionOffsets + (uint)row * 4, ItemRowBase, program.Word(CursorX + (uint)value * 4), program.Word(CursorY + (uint)value * 4)));
            MenuMainScreen.Cursor(program, value, table.AddElement, CursorX, CursorY);
        }
        else
        {
            table.AddElement(MenuShopScreen.TextItem(program, font, view.Cursor, ItemTexts, ItemOffsets, ItemRowBase, program.Word(CursorX + (uint)view.Cursor * 4), program.Word(CursorY + (uint)view.Cursor * 4)));
            MenuMainScreen.Cursor(program, view.Cursor, table.AddElement, CursorX, CursorY);
        }
        // Glyphs 0x164 and 0x165 take their x from the MarkX table and are drawn at y 100.
        if (marks)
            for (int i = 0; i < 2; i++)
                program.Glyphs.Emit(table.AddElement, 0x164 + i, program.Word(MarkX + (uint)i * 4), 100, 0x1000);
        // An open options window dims the arc and lays the option list over it; otherwise the arc
        // is drawn undimmed or plain.
        if (view.Option is int options)
        {
            MenuMainScreen.Arc(program, view.Cursor, packet => table.AddElement(MenuArcs.Faded(packet)), Entries, ArcTable);
            MenuArcs.Options(program, 0, view.Cursor, options, OptionCount(program, view.Cursor), table.AddElement, OptionTable);
        }
        else if (view.ArcUndimmed)
        {
            MenuMainScreen.Arc(program, view.Cursor, packet => table.AddElement(MenuArcs.Undimmed(packet)), Entries, ArcTable);
        }
        else MenuMainScreen.Arc(program, view.Cursor, table.AddElement, Entries, ArcTable);
        if (decorations is { Linked: true }) decorations.Draw(program, table.AddElement);
        else Panel(program, view, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 0x166, 0x108, 0x18, 0x1000);
    }

    public static bool Opening(MenuProgram program, BramezoFont font, MenuGearShopView view, int frame, MenuOrderTable table)
    {
        // The opening lasts frames 0 to 10, and a later frame falls through to the full view.
        if (frame > 10) { Main(program, font, view, table); return true; }
        table.AddElement(MenuPacket.DrawMode());
        // The marks show only on the last opening frame.
        if (frame == 10)
            for (int i = 0; i < 2; i++)
                program.Glyphs.Emit(table.AddElement, 0x164 + i, program.Word(MarkX + (uint)i * 4), 100, 0x1000);
        // Unfold step is frame / 2 + 1 capped at 5: frames 0–1 give step 1 and frames 8–10 give
        // step 5.
        MenuMainScreen.ArcUnfold(program, Math.Min(frame / 2 + 1, UnfoldSteps), UnfoldSteps, table.AddElement, Entries, ArcTable);
        Panel(program, view, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 0x166, 0x108, 0x18, 0x1000);
        return false;
    }

    public static int OptionFrames(int count) => MenuArcs.OptionFrames(count);

    public static bool OptionsOpening(MenuProgram program, BramezoFont font, MenuGearShopView view, int count, int frame, MenuOrderTable table)
    {
        // Once the frame passes the option count's frame budget, the window is complete and the
        // full view takes over.
        if (frame > OptionFrames(count)) { Main(program, font, view, table); return true; }
        table.AddElement(MenuPacket.DrawMode());
        for (int i = 0; i < 2; i++)
            program.Glyphs.Emit(table.AddElement, 0x164 + i, program.Word(MarkX + (uint)i * 4), 100, 0x1000);
        MenuMainScreen.Arc(program, view.Cursor, packet => table.AddElement(MenuArcs.Faded(packet)), Entries, ArcTable);
        // Passes the start of the cursor entry's option records, Cursor * 32 bytes into
        // OptionTable.
        MenuArcs.OptionsUnfold(program, OptionTable + (uint)view.Cursor * 8 * OptionPlaces, frame, table.AddElement);
        Panel(program, view, table.AddElement);
        program.Glyphs.Emit(table.AddElement, 0x166, 0x108, 0x18, 0x1000);
        return false;
    }

    /// <summary>The static panel: the name plate, the labels and the Gear's figures.</summary>
    public static void Panel(MenuProgram program, MenuGearShopView view, Action<MenuPacket> add)
    {
        // Name plate: a 96×13 texel strip at row NameY of the page at x NameX, placed on screen at
        // 16..112 by 32..45.
        add(MenuPacket.TexturedQuad(
            new[] { (16, 32), (112, 32), (16, 45), (112, 45) },
            new[] { (0, NameY), (96, NameY), (0, NameY + 13), (96, NameY + 13) },
            MenuPacket.Clut(0, 465), MenuPacket.Page(0, 0, NameX, 0), 0x808080, false, false));
        // Fourteen label glyphs, each with its id, x and y read from three parallel 16-bit tables.
        for (int i = 0; i < 14; i++)
            program.Glyphs.Emit(add, program.UHalf(Labels + (uint)i * 2), program.Half(LabelX + (uint)i * 2), program.Half(LabelY + (uint)i * 2), 0x1000);
        // Current values are drawn with byPosition true and maxima with false; first and count
        // pass through unchanged.
        Figure(program, view.Hp, 4, 5, 0, true, add);
        Figure(program, view.MaxHp, 4, 5, 1, false, add);
        Figure(program, view.Fuel, 5, 4, 2, true, add);
        Figure(program, view.MaxFuel, 5, 4, 3, false, add);
        Figure(program, view.Weight, 4, 5, 4, true, add);
    }

    /// <summary>
    /// Figures holds one 4-byte record per place, with x at offset 0 and y at offset 2.
    /// </summary>
    private static void Figure(MenuProgram program, uint value, int first, int count, int place, bool byPosition, Action<MenuPacket> add)
        => MenuCharacterPage.Figure(program, value, first, count, program.Half(Figures + (uint)place * 4), program.Half(Figures + (uint)place * 4 + 2), byPosition, add);

    public static int[] ItemTextIds(MenuProgram program) => program.ByteArray(ItemTexts, Items);

    /// <summary>
    /// TuneUp takes the second four text ids, as Main does with its row offset.
    /// </summary>
    public static int[] OptionTextIds(MenuProgram program, int entry) => program.ByteArray(OptionTexts + (entry == TuneUp ? 4u : 0u), OptionPlaces);

    public static MenuGearShopView View(GearShopState state)
    {
        // The view cannot be built without a pilot, so a missing one throws.
        var pilot = state.Pilot ?? throw new InvalidOperationException("The Gear merchant has no pilot.");
        var gear = pilot.Gear;
        // Weight keeps only its low 16 bits, and Option is passed only while the Options flag is
        // set.
        return new MenuGearShopView(state.Selection, gear.Id, (uint)gear.Hp, (uint)gear.MaxHp, (uint)gear.Fuel, (uint)gear.MaxFuel, (ushort)gear.Weight, state.Options ? state.Option : null, state.ArcUndimmed);
    }
}
