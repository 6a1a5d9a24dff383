/*
 * Builds and draws the Gear page of the main menu. View turns the screen state, character, gear
 * and menu text into an immutable MenuGearView, and Draw renders that view into a MenuOrderTable.
 * Entering and Closing pass the same view to MenuEntry's page transitions through Pieces, which
 * wraps the drawing steps as callbacks. Pieces repeats many of Draw's calls with the same
 * arguments, so a change to one layout call should be checked in both.
 */
using System;
using System.Runtime.CompilerServices;

namespace Bramezo.Menu;

/// <summary>
/// Everything the Gear draw needs, resolved.
/// </summary>
public sealed record MenuGearView(
    int Slot, // member being shown
    int Character, // disc character
    int Gear, // vehicle id
    bool Mounted,
    MenuPageValues Values,
    int[] Stats, // Attack/Defence/EtherDef/Response/Agility/EtherAmp
    int[] EquipmentWidths, // the five rows' text widths (weapon x2, then three accessories)
    int[] LabelWidths, // menu label widths
    int MainCursor, int Cursor, // main-menu row; this page's cursor
    int GearMembers,
    uint PlayTicks);

/// <summary>Gear page: opening, closing and the full draw.</summary>
public static class MenuGearScreen
{
    /// <summary>
    /// The same Entry value goes to MenuEntry's pieces and to MenuArcs.Options, so the transition
    /// and the full draw agree.
    /// </summary>
    private const int Entry = 4;

    /// <summary>
    /// The optional start matrix and the result come straight from MenuEntry.PageOpening.
    /// </summary>
    public static bool Entering(MenuProgram program, MainMenuView main, MenuGearView view, int frame, MenuOrderTable table, MenuScreenMatrix? start = null)
        => MenuEntry.PageOpening(program, main, Pieces(program, view), frame, table, start);

    /// <summary>
    /// The top callback is handed unchanged to MenuEntry.PageClosing.
    /// </summary>
    public static bool Closing(MenuProgram program, MainMenuView main, MenuGearView view, int frame, MenuOrderTable table, Action<MenuOrderTable> top)
        => MenuEntry.PageClosing(program, main, Pieces(program, view), frame, table, top);

    /// The pieces MenuEntry draws while the page opens and closes.
    private static MenuEntry.PagePieces Pieces(MenuProgram program, MenuGearView view) => new(
        add => LabelStrips(program, view.LabelWidths, add),
        3,
        add => MenuCharacterPage.Draw(program, 1, view.Slot, view.Character, view.Gear, view.Mounted, view.Values, add),
        add => MenuStatBlock.Draw(program, 152, 38, 1, view.Stats, view.Stats, add, false),
        add => Parts(program, view.EquipmentWidths, add),
        add => MenuMarkers.Draw(program, 0, view.GearMembers, add),
        view.PlayTicks,
        view.MainCursor, Entry,
        add => MenuArcs.Options(program, 0, view.MainCursor, view.Cursor, Entry, add),
        table => Draw(program, view, table),
        false);

    /// <summary>
    /// Elements go to the order table in this sequence, with the backdrop added last.
    /// </summary>
    public static void Draw(MenuProgram program, MenuGearView view, MenuOrderTable table)
    {
        LabelStrips(program, view.LabelWidths, table.AddElement);
        // The page cursor is offset by 7 before MenuMainScreen.Cursor gets it, so row 0 becomes
        // position 7.
        MenuMainScreen.Cursor(program, view.Cursor + 7, table.AddElement);

        // Page 1 always selects the gear layout, which includes the ride icons.
        MenuCharacterPage.Draw(program, 1, view.Slot, view.Character, view.Gear, view.Mounted, view.Values, table.AddElement);

        // The same stats array is passed in both stat arguments.
        MenuStatBlock.Draw(program, 152, 38, 1, view.Stats, view.Stats, table.AddElement, false);
        Parts(program, view.EquipmentWidths, table.AddElement);
        MenuMainScreen.PlayTime(program, view.PlayTicks, table.AddElement);
        MenuMarkers.Draw(program, 0, view.GearMembers, table.AddElement);

        MenuWindows.Link(program, table, [new MenuWindow(1, 204, 198, 80, 16, false, 4, false)]);

        MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
        MenuArcs.Options(program, 0, view.MainCursor, view.Cursor, Entry, table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    /// Menu text id for a label row; mounted rows start six entries further in.
    public static int Text(MenuProgram program, bool mounted, int row)
        => program.Byte(0x801EA568 + (uint)((mounted ? 6 : 0) + row));

    /// The two label strips, rows 4 and 5.
    public static void LabelStrips(MenuProgram program, int[] widths, Action<MenuPacket> add)
    {
        // Only rows 4 and 5 of the six label widths are drawn, so widths needs at least six
        // entries, and the coordinate tables are read at offsets 16 and 20.
        for (int i = 4; i < 6; i++)
            add(MenuStatusScreen.Strip(i, 4, widths[i], program.UHalf(0x801E9F68 + (uint)(i * 4)), program.UHalf(0x801E9F70 + (uint)(i * 4))));
    }

    /// The five equipment rows.
    public static void Parts(MenuProgram program, int[] widths, Action<MenuPacket> add)
    {
        // Five rows share x 208 and take y from a word table; widths needs at least five entries.
        for (int i = 0; i < 5; i++)
            add(MenuStatusScreen.Strip(i, 12, widths[i], 208, program.Word(0x801E9D88 + (uint)(i * 4))));
    }

    /// Gathers the shown stats, equipment widths and label widths into the Gear view.
    public static MenuGearView View(Bramezo.Disc.BramezoDisc disc, MenuProgram program, GearScreenState screen, MainMenuState menu, uint playTicks)
    {
        var character = screen.Character;
        var gear = screen.Gear;
        var shown = screen.Shown;
        var text = MenuText.For(disc);

        // Fuel fills the EP slots, and Tenth is 0, which the gear layout of MenuCharacterPage
        // never draws.
        var values = new MenuPageValues(
            (uint)shown.Hp, (uint)shown.MaxHp, (uint)shown.Fuel, (uint)shown.MaxFuel,
            character.Level, character.PhysicalExp, (uint)character.PhysicalExpRemaining,
            (uint)gear.Weight, 0);
        // The order must match what MenuStatBlock.Draw expects and what the record's comment
        // lists.
        int[] stats =
        [
            shown.Attack, shown.Defence, shown.EtherDefence,
            shown.Response, shown.Agility, shown.EtherAmp,
        ];

        // Weapon, second gun, then three accessories, so Accessories must hold at least three ids.
        int[] widths =
        [
            text.GearWeapon(gear.WeaponId), text.GearWeapon(gear.SecondGunId),
            text.GearAccessory(gear.Accessories[0]), text.GearAccessory(gear.Accessories[1]), text.GearAccessory(gear.Accessories[2]),
        ];

        // Each width comes from Text, so when mounted, row 2 reads the byte six entries further
        // in, at offset 8.
        var labelWidths = new int[6];
        for (int i = 0; i < 6; i++)
            labelWidths[i] = text.Menu(Text(program, screen.Mounted, i));

        // The arguments follow the record's parameter order, with the member index as Slot and the
        // character id as Character.
        return new MenuGearView(screen.Member, character.Id, gear.Id, screen.Mounted, values, stats, widths, labelWidths,
            menu.Cursor, screen.Cursor, menu.GearMembers, playTicks);
    }
}
