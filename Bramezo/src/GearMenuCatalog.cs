/*
 * Loads the Gear menu's data and runs two screens on it. GearMenuCatalog checks and holds per-Gear
 * ether and option lists for Gears 0..16, the menu texts and the equipment catalog.
 * GearScreenState and GearEquipScreenState both open from a MainMenuState and copy its three-slot
 * party and HasGear flags. Both recompute displayed stats through RecalculateMenu and
 * GearMenuRules.Display, passing the menu's GearPilotPatched flag through by ref. On the equipment
 * screen, Frame first refreshes for the previous input and then handles the new code;
 * GearEquipRules builds candidate lists and commits choices, and GearEquipSnapshot keeps the
 * values that Cancel restores.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Bramezo;

public sealed class GearMenuCatalog
{
    public const int Options = 4;
    public const int OptionRows = 4;
    public const int Blocks = 17;

    /// <summary>
    /// Throws ArgumentException unless labels has four strings, boarding has two, and ethers and
    /// rows each hold Blocks lists of 12 and 4 entries. A JSON null for labels or boarding becomes
    /// an empty array and so also fails the check.
    /// </summary>
    public GearMenuCatalog(JsonElement equipment, JsonElement ethers, JsonElement rows, JsonElement labels, JsonElement boarding)
    {
        Equipment = new(equipment);
        Labels = JsonSerializer.Deserialize<string[]>(labels) ?? [];
        Boarding = JsonSerializer.Deserialize<string[]>(boarding) ?? [];
        if (Labels.Length != 4 || Boarding.Length != 2)
        {
            throw new ArgumentException("The original Gear entry has four options and two boarding texts.");
        }
        Ethers = new GearAbility[ethers.GetArrayLength()][];
        Rows = new GearAbility[rows.GetArrayLength()][];
        if (Ethers.Length != Blocks || Rows.Length != Blocks)
        {
            throw new ArgumentException("The original Gear blocks define lists for Gears 0..16.");
        }
        var block = 0;
        foreach (var list in ethers.EnumerateArray())
        {
            if (list.GetArrayLength() != 12)
            {
                throw new ArgumentException("The original Gear ether list has twelve cells.");
            }
            var output = Ethers[block++] = new GearAbility[12];
            var cell = 0;
            foreach (var ability in list.EnumerateArray())
            {
                // A null Name or Description becomes an empty string. Ether cells read Cost and
                // always pass false as the last argument, which option rows read from Party.
                output[cell++] = new(
                    ability.GetProperty("Name").GetString() ?? string.Empty,
                    ability.GetProperty("Description").GetString() ?? string.Empty,
                    ability.GetProperty("Cost").GetInt32(),
                    false);
            }
        }
        block = 0;
        foreach (var list in rows.EnumerateArray())
        {
            if (list.GetArrayLength() != 4)
            {
                throw new ArgumentException("The original Gear option list has four rows.");
            }
            var output = Rows[block++] = new GearAbility[4];
            var option = 0;
            foreach (var ability in list.EnumerateArray())
            {
                // Option rows take their cost from the Fuel property, and Fuel returns it for
                // every row above 0.
                output[option++] = new(
                    ability.GetProperty("Name").GetString() ?? string.Empty,
                    ability.GetProperty("Description").GetString() ?? string.Empty,
                    ability.GetProperty("Fuel").GetInt32(),
                    ability.GetProperty("Party").GetBoolean());
            }
        }
    }

    public GearEquipmentCatalog Equipment { get; }

    public GearAbility[][] Ethers { get; }

    public GearAbility[][] Rows { get; }

    public string[] Labels { get; }

    public string[] Boarding { get; }

    public static int RepairFuel(long maxHp)
    {
        // Divides unsigned by 10, doubles, divides by 9, keeps 16 bits and rounds down to a
        // multiple of 10: maxHp 3000 gives 300, then 600, then 66, then 60.
        return (int)((ulong)maxHp / 10UL * 2UL / 9UL & 0xffffUL) / 10 * 10;
    }

    /// <summary>
    /// Row 0 costs the repair fuel for the Gear's MaxHp, while other rows index Rows by the Gear
    /// id, which must lie in 0..16.
    /// </summary>
    public int Fuel(GearState gear, int row)
        => row == 0 ? RepairFuel(gear.MaxHp) : Rows[gear.Id][row].Cost;
}

public sealed class GearScreenState
{
    private readonly GearMenuCatalog _catalog;
    private MainMenuState? _menu;
    /// <summary>
    /// Holds the Member whose stats Shown currently reflects; -1 makes the next Show recompute.
    /// </summary>
    private int _shown;
    /// <summary>
    /// Roster ids per slot, and in _gear which slots own a Gear, both copied from the menu at Open.
    /// </summary>
    private readonly int[] _party = new int[3];
    private readonly bool[] _gear = new bool[3];

    public GearScreenState(GearMenuCatalog catalog)
    {
        _catalog = catalog;
    }

    public bool IsOpen => _menu is not null;

    /// <summary>
    /// Open refuses a party with any Gear outside this range, so Fuel can index Rows by Gear id.
    /// </summary>
    public static bool Convertible(int gear)
    {
        return gear is >= 0 and < GearMenuCatalog.Blocks;
    }

    public int Member { get; private set; }

    public int Cursor { get; private set; }

    public GearOption Option => (GearOption)Cursor;

    /// <summary>
    /// Resolved through the roster on each access, so it follows whichever slot Member currently
    /// selects.
    /// </summary>
    public CharacterState Character => _menu!.Campaign.Roster.Get(_party[Member]);

    public GearState Gear => Character.Gear;

    public GearDisplayStats Shown { get; private set; }

    public bool Mounted { get; private set; }

    public int Recalculations { get; private set; }

    /// <summary>
    /// Returns false when already open, when there is no campaign or no Gear member, or when any
    /// Gear id is outside 0..16. Otherwise it selects the first Gear slot, puts the cursor on row 0
    /// and computes Shown.
    /// </summary>
    public bool Open(MainMenuState menu)
    {
        if (IsOpen || menu.Campaign is null || menu.GearMembers == 0)
        {
            return false;
        }
        menu.Party.CopyTo(_party.AsSpan());
        menu.HasGear.CopyTo(_gear.AsSpan());
        for (var member = 0; member < _party.Length; member++)
        {
            if (_gear[member] && !Convertible(menu.Campaign!.Roster.Get(_party[member]).Gear.Id))
            {
                return false;
            }
        }
        // Selection starts at the lowest occupied slot.
        var first = 0;
        while (!_gear[first]) { first++; }
        _menu = menu;
        Member = first;
        Cursor = 0;
        // -1 matches no member, so the Show below always recomputes.
        _shown = -1;
        Show();
        return true;
    }

    private void Show()
    {
        // When a step returns the same slot, no recalculation happens.
        if (_shown == Member)
        {
            return;
        }
        var world = _menu!.Campaign!;
        // The flag is read, given to RecalculateMenu and Display, then written back, so a change
        // Display makes through ref persists on the menu.
        var patched = _menu!.GearPilotPatched;
        _catalog.Equipment.RecalculateMenu(world, Gear, patched);
        Shown = GearMenuRules.Display(world, Gear, ref patched);
        _menu!.GearPilotPatched = patched;
        Mounted = Character.Mounted;
        _shown = Member;
        Recalculations++;
    }

    private int Step(int slot, int direction)
    {
        return MainMenuState.StepGear(_gear, slot, direction);
    }

    public GearScreenResult Press(int code)
    {
        if (!IsOpen)
        {
            return GearScreenResult.None;
        }
        switch (code)
        {
            case (int)MenuCode.Up:
                // Up and Down wrap around the four option rows: Up from 0 goes to 3, and Down from
                // 3 goes to 0.
                Cursor = Cursor == 0 ? GearMenuCatalog.OptionRows - 1 : Cursor - 1;
                return GearScreenResult.Moved;
            case (int)MenuCode.Down:
                Cursor = Cursor + 1 < GearMenuCatalog.OptionRows ? Cursor + 1 : 0;
                return GearScreenResult.Moved;
            case (int)MenuCode.Right:
                Member = Step(Member, 1);
                Show();
                return GearScreenResult.Member;
            case (int)MenuCode.Left:
                Member = Step(Member, -1);
                Show();
                return GearScreenResult.Member;
            case (int)MenuCode.Cancel:
                _menu = null;
                return GearScreenResult.Closed;
            case (int)MenuCode.Confirm:
                // Rows other than Boarding return Entered, except for character Id 7, which gets
                // Refused after a refresh.
                if (Option != GearOption.Boarding)
                {
                    if (Character.Id == 7)
                    {
                        Returned();
                        return GearScreenResult.Refused;
                    }
                    return GearScreenResult.Entered;
                }
                // Boarding toggles at once, and Returned then recomputes because Mounted and the
                // stats may have changed.
                var result = Board();
                Returned();
                return result;
            default:
                return GearScreenResult.None;
        }
    }

    private GearScreenResult Board()
    {
        // With GearVariant set, boarding is refused. Otherwise Mounted toggles, but a character
        // with a negative Gear id can only dismount, and Boarded is returned even when nothing
        // changed.
        if (_menu!.GearVariant)
        {
            return GearScreenResult.Refused;
        }
        var character = Character;
        if (character.Mounted)
        {
            character.Mounted = false;
        }
        else if (character.Gear.Id >= 0)
        {
            character.Mounted = true;
        }
        return GearScreenResult.Boarded;
    }

    public void Returned()
    {
        // Resetting _shown forces Show to recompute for the current member; Press relies on this
        // after a refusal and after boarding.
        _shown = -1;
        Show();
    }

    public void Abandon()
    {
        // Closes like Cancel but produces no result.
        _menu = null;
    }
}

/// <summary>
/// Holds one Gear's weapon ids, its three accessories and its displayed stats, taken when a list
/// opens and after each confirm. Restore writes back every id but not Shown, which undoes list
/// previews.
/// </summary>
public sealed class GearEquipSnapshot
{
    public int Weapon;
    public int SecondGun;
    public int Primary;
    public int Secondary;
    public int Tertiary;
    public GearDisplayStats Shown;
    public int[] Accessories { get; } = new int[3];

    public void Take(GearState gear, GearDisplayStats shown)
    {
        Weapon = gear.WeaponId;
        SecondGun = gear.SecondGunId;
        Primary = gear.PrimaryWeaponId;
        Secondary = gear.SecondaryWeaponId;
        Tertiary = gear.TertiaryWeaponId;
        gear.Accessories.CopyTo(Accessories, 0);
        Shown = shown;
    }

    public void Restore(GearState gear)
    {
        gear.WeaponId = Weapon;
        gear.SecondGunId = SecondGun;
        gear.PrimaryWeaponId = Primary;
        gear.SecondaryWeaponId = Secondary;
        gear.TertiaryWeaponId = Tertiary;
        Accessories.CopyTo(gear.Accessories, 0);
    }

    /// <summary>
    /// Reads the snapshot value for the slot GearEquipRules.Field addresses. On page 0, row 0 is
    /// the weapon and rows 1 to 3 are accessories; on the other page, rows 0, 1 and 3 map to
    /// primary, secondary and tertiary, and row 2 throws.
    /// </summary>
    public int Field(int row, int page)
        => page == 0
            ? row == 0
                ? Weapon
                : Accessories[row - 1]
            : row switch
            {
                0 => Primary,
                1 => Secondary,
                3 => Tertiary,
                _ => throw new NotSupportedException("Gear +6 has no typed owner; the Gear ammunition page never reaches row 2."),
            };

    /// <summary>
    /// Gives the gun that a row of the ammunition page belongs to, which is the weapon for row 0
    /// and the second gun for row 3. Candidates filters ammunition by that gun's class.
    /// </summary>
    public int Gun(int row)
        => row switch
        {
            0 => Weapon,
            3 => SecondGun,
            _ => throw new NotSupportedException("Gear +0xd and +0xe have no typed owner; the Gear ammunition page never reaches rows 1 and 2."),
        };
}

public static class GearEquipRules
{
    /// <summary>
    /// WeaponBank and AccessoryBank index Inventory.Categories, and Visible is the number of list
    /// lines on screen.
    /// </summary>
    public const int WeaponBank = 3;
    public const int AccessoryBank = 4;
    public const int Rows = 4;
    public const int Visible = 8;
    public const int Gunner = 4;

    /// <summary>
    /// Returns a reference so callers can write a previewed or reverted id straight into the Gear.
    /// Its row and page mapping matches GearEquipSnapshot.Field.
    /// </summary>
    public static ref int Field(GearState gear, int row, int page)
    {
        if (page != 0)
        {
            switch (row)
            {
                case 0:
                    return ref gear.PrimaryWeaponId;
                case 1:
                    return ref gear.SecondaryWeaponId;
                case 3:
                    return ref gear.TertiaryWeaponId;
                default:
                    throw new NotSupportedException("Gear +6 has no typed owner; the Gear ammunition page never reaches row 2.");
            }
        }
        return ref row == 0
            ? ref gear.WeaponId
            : ref gear.Accessories[row - 1];
    }

    /// <summary>
    /// The list for one row, built as CharacterEquipRules.Candidates builds the characters' list but
    /// tested against the Gear's bit: Compatibility for weapons, Flags for accessories. Page 0 lists
    /// the guns (ids below 50); the ammunition page lists ids from 50 of the class of this row's gun.
    /// The accessory list begins with the empty choice and skips an accessory whose group another
    /// slot already uses, unless it shares this row's own group.
    /// </summary>
    public static int Candidates(GearEquipmentCatalog equipment, ItemStack[] bank, int gear, int row, int page,
        GearEquipSnapshot snapshot, int[] ids, int[] quantities)
    {
        bool weaponList = page != 0 || row == 0;
        // Cleared so that entries past the returned count read 0.
        Array.Clear(ids);
        Array.Clear(quantities);
        // Gear ids outside 0..31 have no bit, so nothing is listed for them.
        uint bit = (uint)gear < 32 ? 1u << gear : 0u;
        int count = 0;
        if (weaponList)
        {
            var weapons = equipment.Weapons;
            // The class comes from the snapshot's gun for this row, so ammunition follows the gun
            // held when the list opened.
            int gun = page != 0 ? weapons[snapshot.Gun(row)].Class : 0;
            foreach (var stack in bank)
            {
                // Bank items beyond the catalog are skipped rather than indexed.
                if ((uint)stack.Item >= (uint)weapons.Length) continue;
                var weapon = weapons[stack.Item];
                // For example, Gear 5 requires Compatibility bit 0x20.
                if ((weapon.Compatibility & bit) == 0) continue;
                bool listed = page != 0 ? weapon.Class == gun && stack.Item >= 50 : stack.Item < 50;
                if (!listed) continue;
                ids[count] = stack.Item;
                quantities[count++] = stack.Quantity;
            }
            return count;
        }
        var accessories = equipment.Accessories;
        // group is the group of this row's current accessory, and used is the OR of all three
        // slots' groups.
        int group = accessories[snapshot.Accessories[row - 1]].Group, used = 0;
        foreach (int accessory in snapshot.Accessories) used |= accessories[accessory].Group;
        // Index 0 stays 0, the empty choice.
        count = 1;
        foreach (var stack in bank)
        {
            if ((uint)stack.Item >= (uint)accessories.Length) continue;
            var item = accessories[stack.Item];
            // Worked case: with this row in group 1 and another slot in group 2, used is 3. A
            // group-2 item is then skipped, while group-1, group-4 and group-0 items are listed.
            if ((item.Flags & bit) == 0 || item.Group != 0 && (group & item.Group) == 0 && (used & item.Group) != 0) continue;
            ids[count] = stack.Item;
            quantities[count++] = stack.Quantity;
        }
        return count;
    }

    public static ref int Counter(BramezoWorld world, int id)
    {
        // Ammunition id n uses counter n - 2. An id whose counter would fall outside
        // AmmunitionCounters throws NotSupportedException.
        var ammunition = id - 2;
        if ((uint)ammunition >= (uint)world.AmmunitionCounters.Length)
        {
            throw new NotSupportedException($"Gear ammunition {id} would use save+0x22b6+{id}, outside the loaded-ammunition counters.");
        }
        return ref world.AmmunitionCounters[ammunition];
    }

    /// <summary>
    /// Commits the id that preview already wrote into the Gear against the snapshot's value. It
    /// returns true only for a confirmed row-0 weapon of member Id 4, and Frame answers that by
    /// switching to the ammunition page.
    /// </summary>
    public static bool Confirm(BramezoWorld world, CharacterState member, int row, int page, GearEquipSnapshot snapshot)
    {
        ref var equipped = ref Field(member.Gear, row, page);
        var selected = equipped;
        var initial = snapshot.Field(row, page);
        if (page != 0)
        {
            // Id 0 on a weapon slot is treated as no choice, so the snapshot's id is put back and
            // no exchange happens.
            if (selected == 0)
            {
                equipped = initial;
                return false;
            }
            ref var counter = ref Counter(world, selected);
            // When the selected ammunition's counter is below 100, 0 is passed to Exchange in
            // place of the previous id; either way the counter is then set to 100.
            if (counter < 100)
            {
                initial = 0;
            }
            counter = 100;
            CharacterEquipRules.Exchange(world.Inventory.Categories[WeaponBank], selected, initial);
            return false;
        }
        if (row == 0)
        {
            if (selected == 0)
            {
                equipped = initial;
                return false;
            }
            CharacterEquipRules.Exchange(world.Inventory.Categories[WeaponBank], selected, initial);
            return member.Id == 4;
        }
        // Accessory rows exchange even when the selection is 0.
        CharacterEquipRules.Exchange(world.Inventory.Categories[AccessoryBank], selected, initial);
        return false;
    }

    public static void Unload(ItemStack[] bank, GearState gear)
    {
        CharacterEquipRules.UnloadItem(bank, ref gear.PrimaryWeaponId);
    }
}

public sealed class GearEquipScreenState
{
    public const int NoInput = 8;
    /// <summary>
    /// Marks shown fields as stale. No reachable member, cursor or top equals 0xff, so the next
    /// Frame refreshes.
    /// </summary>
    private const int None = 0xff;

    private readonly GearEquipmentCatalog _equipment;
    private MainMenuState? _menu;
    private int _shownMember;
    private int _shownCursor;
    private int _shownTop;
    /// <summary>
    /// Once _preview is set, the next refresh writes the highlighted candidate into the Gear. Open,
    /// CloseList and member switches clear it so that the refresh after them writes nothing.
    /// _forced makes the next Frame handle Confirm in place of its input.
    /// </summary>
    private bool _preview;
    private bool _forced;
    private readonly int[] _party = new int[3];
    /// <summary>
    /// Sized for the 150-entry accessory bank plus the empty entry at index 0, which also covers
    /// the 100-entry weapon bank.
    /// </summary>
    private readonly int[] _ids = new int[201];
    private readonly int[] _quantities = new int[201];
    private readonly bool[] _gear = new bool[3];
    private readonly GearEquipSnapshot _snapshot = new();

    public GearEquipScreenState(GearEquipmentCatalog equipment)
    {
        _equipment = equipment;
    }

    public bool IsOpen => _menu is not null;

    public int Member { get; private set; }

    public int Page { get; private set; }

    public int Row { get; private set; }

    public bool ListOpen { get; private set; }

    public int Cursor { get; private set; }

    public int Top { get; private set; }

    public int MaxTop { get; private set; }

    public int Count { get; private set; }

    public CharacterState Character => _menu!.Campaign.Roster.Get(_party[Member]);

    public GearState Gear => Character.Gear;

    public GearDisplayStats Shown { get; private set; }

    public GearDisplayStats Before => _snapshot.Shown;

    public int Recalculations { get; private set; }

    /// <summary>
    /// Frame refreshes before it reads input, so each input or forced Confirm stays pending here
    /// until the following call.
    /// </summary>
    public bool Settling => IsOpen && (_forced || Member != _shownMember || Cursor != _shownCursor || Top != _shownTop);

    public int Candidate(int index) => _ids[index];

    public int Quantity(int index) => _quantities[index];

    public int Equipped(int row) => GearEquipRules.Field(Gear, row, Page);

    public bool WeaponRow => Page != 0 || Row == 0;

    private BramezoWorld World => _menu!.Campaign;

    private ItemStack[] Bank => World.Inventory.Categories[WeaponRow ? GearEquipRules.WeaponBank : GearEquipRules.AccessoryBank];

    /// <summary>
    /// Returns false unless the screen is closed, a campaign exists, slot member owns a Gear and
    /// the weapon and accessory banks have 100 and 150 entries. It then resets page, row, list and
    /// cursor, and takes the snapshot with the caller's shown stats.
    /// </summary>
    public bool Open(MainMenuState menu, int member, GearDisplayStats shown)
    {
        if (IsOpen || menu.Campaign is not { } world || (uint)member >= (uint)_party.Length || !menu.HasGear[member])
        {
            return false;
        }
        if (world.Inventory.Categories.Length <= GearEquipRules.AccessoryBank ||
            world.Inventory.Categories[GearEquipRules.WeaponBank].Length != 100 ||
            world.Inventory.Categories[GearEquipRules.AccessoryBank].Length != 150)
        {
            return false;
        }
        _menu = menu;
        menu.Party.CopyTo(_party.AsSpan());
        menu.HasGear.CopyTo(_gear.AsSpan());
        Member = member;
        Page = Row = Top = Cursor = Count = MaxTop = 0;
        ListOpen = _preview = _forced = false;
        _shownMember = _shownCursor = _shownTop = None;
        Shown = shown;
        _equipment.InitializeMenuFields(Gear);
        _snapshot.Take(Gear, Shown);
        return true;
    }

    private int Step(int slot, int direction)
    {
        return MainMenuState.StepGear(_gear, slot, direction);
    }

    private void CloseList()
    {
        // Setting the shown cursor and member to None makes the next Frame rebuild the list and
        // recalculate, with no preview write because _preview is cleared.
        Cursor = Top = 0;
        ListOpen = false;
        _shownCursor = _shownMember = None;
        _preview = false;
    }

    public bool Frame(int code)
    {
        if (!IsOpen)
        {
            return false;
        }
        var received = Member != _shownMember;
        // A new member or a scrolled Top rebuilds the candidate list. MaxTop keeps the last eight
        // candidates on screen, so 12 candidates give MaxTop 4.
        if (Top != _shownTop || received)
        {
            Count = GearEquipRules.Candidates(_equipment, Bank, Gear.Id, Row, Page, _snapshot, _ids, _quantities);
            MaxTop = Math.Max(Count - GearEquipRules.Visible, 0);
        }
        if (Cursor != _shownCursor || Top != _shownTop || received)
        {
            if (_preview)
            {
                // Writes the highlighted candidate into the Gear slot so the recalculation below
                // shows its stats; Cancel in the list undoes this through the snapshot.
                GearEquipRules.Field(Gear, Row, Page) = _ids[Top + Cursor];
            }
            _preview = true;
            var patched = _menu!.GearPilotPatched;
            _equipment.RecalculateMenu(World, Gear, patched);
            Shown = GearMenuRules.Display(World, Gear, ref patched);
            _menu.GearPilotPatched = patched;
            Recalculations++;
            _shownCursor = Cursor;
            _shownTop = Top;
        }
        _shownMember = Member;
        // After a confirm that switched to the ammunition page, the input is replaced with
        // Confirm, which opens the ammunition list straight away.
        if (_forced)
        {
            _forced = false;
            code = (int)MenuCode.Confirm;
        }

        if (!ListOpen)
        {
            switch (code)
            {
                case (int)MenuCode.Circle:
                case (int)MenuCode.Square:
                    // Only member Id 4 has an ammunition page, and switching pages returns to row
                    // 0.
                    if (Character.Id == 4)
                    {
                        Page ^= 1;
                        Row = 0;
                    }
                    break;
                case (int)MenuCode.Up:
                    // Rows wrap over 0..3, and on the ammunition page rows 1 and 2 are skipped: Up
                    // from 0 lands on 3, and Down from 3 lands on 0.
                    Row = Row + 1 < GearEquipRules.Rows ? Row + 1 : 0;
                    if (Page != 0 && Row is > 0 and < 3)
                    {
                        Row = 3;
                    }
                    break;
                case (int)MenuCode.Down:
                    Row = Row > 0 ? Row - 1 : GearEquipRules.Rows - 1;
                    if (Page != 0 && Row is > 0 and < 3)
                    {
                        Row = 0;
                    }
                    break;
                case (int)MenuCode.Confirm:
                    // The snapshot is retaken here so that Cancel restores what the Gear held when
                    // this list opened. Setting the shown fields to None forces the list to be
                    // built and shown.
                    _snapshot.Take(Gear, Shown);
                    ListOpen = true;
                    Top = Cursor = 0;
                    _shownTop = _shownCursor = None;
                    break;
                case (int)MenuCode.Cancel:
                    _menu = null;
                    return false;
                case (int)MenuCode.Right:
                case (int)MenuCode.Left:
                    // Moving to another Gear slot resets to page 0 and reinitializes that Gear's
                    // menu fields; the next Frame sees the new member and rebuilds.
                    var step = Step(Member, code == (int)MenuCode.Right ? 1 : -1);
                    if (step != Member)
                    {
                        Member = step;
                        Page = 0;
                        _preview = false;
                        _equipment.InitializeMenuFields(Gear);
                    }
                    break;
            }
            return true;
        }

        switch (code)
        {
            case (int)MenuCode.Up:
                // Cursor moves within the eight visible lines and scrolls Top at the edges,
                // bounded by 0 and MaxTop. Cursor isn't bounded by Count, so in a short list it
                // can rest on cleared entries with id 0.
                if (++Cursor >= GearEquipRules.Visible)
                {
                    Cursor = GearEquipRules.Visible - 1;
                    if (++Top > MaxTop)
                    {
                        Top = MaxTop;
                    }
                }
                break;
            case (int)MenuCode.Down:
                if (--Cursor < 0)
                {
                    Cursor = 0;
                    if (--Top < 0)
                    {
                        Top = 0;
                    }
                }
                break;
            case (int)MenuCode.Cancel:
                // Undoes preview writes by restoring every id from the snapshot.
                _snapshot.Restore(Gear);
                CloseList();
                break;
            case (int)MenuCode.Confirm:
                // If Confirm asks for the ammunition page, the page flips, the next Frame is
                // forced to Confirm and the primary weapon slot is unloaded. The snapshot is
                // retaken either way so that later cancels restore the confirmed ids.
                if (GearEquipRules.Confirm(World, Character, Row, Page, _snapshot))
                {
                    Page ^= 1;
                    _forced = true;
                    GearEquipRules.Unload(World.Inventory.Categories[GearEquipRules.WeaponBank], Gear);
                }
                _snapshot.Take(Gear, Shown);
                CloseList();
                break;
        }
        return true;
    }

    public void Abandon()
    {
        // Closes without restoring the snapshot, so any previewed id stays in the Gear.
        _menu = null;
    }
}
