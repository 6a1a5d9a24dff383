/*
 * Drives the equipment screen one input code per Frame call, letting a party member change weapon
 * and accessories or, for the Gunner, ammunition. Each Frame first settles the display by
 * comparing member, row, cursor and scroll with the values last drawn, then rebuilds candidates,
 * named slots and previewed stats as needed before applying the code. While the list is open, the
 * hovered candidate is written into the live record for the preview. EquipSnapshot keeps the
 * earlier record so that cancel can restore it, and CharacterEquipRules.Confirm settles the bank
 * counts.
 */
namespace Bramezo;

public sealed class EquipScreenState(CharacterEquipmentCatalog equipment) {
    public const int NoInput = 8;
    /// <summary>
    /// Stored in the last-drawn fields so that the next Frame redoes that work, because no
    /// reachable member, row, cursor or scroll value equals it.
    /// </summary>
    private const int None = 255;
    private readonly CharacterEquipmentCatalog _equipment = equipment;
    private BramezoWorld? _world;
    private readonly int[] _party = new int[3];
    /// <summary>
    /// Sized to Listed: the accessory list puts an empty choice at entry 0, ahead of up to 200 bank
    /// stacks.
    /// </summary>
    private readonly int[] _ids = new int[201], _quantities = new int[201];
    private readonly EquipSnapshot _snapshot = new();
    private readonly int[] _named = new int[4];
    private int _shownMember, _shownCursor, _shownTop, _shownRow;
    /// <summary>
    /// _preview lets the hovered candidate be written into the record, _forced injects a confirm on
    /// the next frame, and _refresh rereads the equipped ids.
    /// </summary>
    private bool _preview, _forced, _refresh;

    public bool IsOpen => _world is not null;
    public int Member { get; private set; }
    public int Page { get; private set; }
    public int Row { get; private set; }
    public bool ListOpen { get; private set; }
    public int Cursor { get; private set; }
    public int Top { get; private set; }
    public int MaxTop { get; private set; }
    public int Count { get; private set; }
    public CharacterState Character => _world!.Roster.Get(_party[Member]);
    public CharacterDisplayStats Shown { get; private set; }
    public CharacterDisplayStats Before => _snapshot.Shown;
    public int Recalculations { get; private set; }
    public bool Compared { get; private set; }
    public int Described { get; private set; }
    public bool DescribedAccessory { get; private set; }
    public ReadOnlySpan<int> Named => _named;
    public bool ListAccessory { get; private set; }
    public bool Settling => IsOpen && (_forced || _refresh || Member != _shownMember || Cursor != _shownCursor
        || Top != _shownTop || Row != _shownRow);
    public int Candidate(int index) => _ids[index];
    public int Quantity(int index) => _quantities[index];
    public int Equipped(int row) => CharacterEquipRules.Field(Character, row, Page);
    public bool WeaponRow => Page != 0 || Row == 0;
    private ItemStack[] Bank => _world!.Inventory.Categories[WeaponRow ? 1 : 2];

    public bool Open(MainMenuState menu, int member)
    {
        if (IsOpen || menu.Campaign is not { } world || (uint)member >= 3 || menu.Party[member] < 0) return false;
        if (world.Inventory.Categories.Length <= 2 || world.Inventory.Categories[1].Length != 100
            || world.Inventory.Categories[2].Length != 200) return false;
        _world = world; menu.Party.CopyTo(_party);
        Member = member; Page = Row = Cursor = Top = MaxTop = Count = 0; ListOpen = _preview = _forced = false;
        _shownMember = _shownCursor = _shownTop = _shownRow = None; Compared = false; _refresh = true;
        Described = 0; Shown = default; _snapshot.Take(Character, Shown);
        return true;
    }

    private int Step(int slot, int direction) => MainMenuState.StepParty(_party, slot, direction);

    private void CloseList()
    {
        // Clearing _shownMember makes the next Frame rebuild as it would for a member switch, and
        // clearing _preview keeps that pass from writing into the record.
        Cursor = Top = 0; ListOpen = false; _shownCursor = None; _shownMember = None; _preview = false; Compared = false;
    }

    /// <summary>Step the open Equip screen one frame.</summary>
    public bool Frame(int code)
    {
        if (!IsOpen) return false;
        bool member = Member != _shownMember;
        if (_refresh || member) { for (int row = 0; row < _named.Length; row++) _named[row] = Equipped(row); _refresh = false; }
        // The list is rebuilt on scroll as well; MaxTop keeps the last page full, so 12 candidates
        // give MaxTop 4 and 5 candidates give 0.
        if (Top != _shownTop || member)
        {
            Count = CharacterEquipRules.Candidates(_equipment, Bank, Character.Id, Row, Page, _snapshot, _ids, _quantities);
            MaxTop = Math.Max(Count - CharacterEquipRules.Visible, 0);
            ListAccessory = !WeaponRow;
        }
        if (Cursor != _shownCursor || Top != _shownTop || member)
        {
            // Writes the hovered candidate into the live field; in an accessory list, entry 0
            // writes 0, the empty choice. The first pass after Open, a member switch or CloseList
            // skips the write and only recalculates.
            if (_preview) CharacterEquipRules.Field(Character, Row, Page) = _ids[Top + Cursor];
            _preview = true; _equipment.Recalculate(Character); Shown = CharacterEquipmentCatalog.Display(Character);
            Recalculations++; _shownCursor = Cursor; _shownTop = Top;
            // Compared latches once a preview differs from the stats recorded when the list
            // opened.
            if (ListOpen && !Shown.Equals(_snapshot.Shown)) Compared = true;
            Described = _ids[Top + Cursor]; DescribedAccessory = !WeaponRow;
        }
        // Comes after the preview step, so a row change or member switch describes the equipped
        // item instead of a candidate.
        if (Row != _shownRow || member) { Described = Equipped(Row); DescribedAccessory = !WeaponRow; _shownRow = Row; }
        _shownMember = Member;
        // Set after a Gunner confirms a weapon: the injected confirm opens the ammunition list on
        // the page just flipped to.
        if (_forced) { _forced = false; code = 4; }
        if (!ListOpen)
        {
            switch (code)
            {
                case 0: case 2:
                    // Only the Gunner has a second page; flipping it resets to row 0 and refreshes
                    // the description and named ids.
                    if (Character.Id == CharacterEquipRules.Gunner) { Page ^= 1; Row = 0; _shownRow = None; _refresh = true; }
                    break;
                case 1: Row = Row + 1 < CharacterEquipRules.Rows ? Row + 1 : 0; break;
                case 3: Row = Row > 0 ? Row - 1 : CharacterEquipRules.Rows - 1; break;
                case 4:
                    _snapshot.Take(Character, Shown); ListOpen = true; Top = Cursor = 0;
                    _shownTop = _shownCursor = None; _refresh = true; break;
                case 5: _world = null; return false;
                case 9: case 10:
                    // If the step returns the same slot nothing changes; a new member starts on
                    // page 0 without preview writes.
                    int next = Step(Member, code == 9 ? 1 : -1);
                    if (next != Member) { Member = next; Page = 0; _preview = false; }
                    break;
            }
            return true;
        }
        switch (code)
        {
            case 1:
                // The cursor stops at the last visible line, then Top scrolls up to MaxTop: with
                // MaxTop 4, pressing down at Cursor 7 moves Top from 0 to 1.
                if (++Cursor >= CharacterEquipRules.Visible) { Cursor = CharacterEquipRules.Visible - 1; if (++Top > MaxTop) Top = MaxTop; }
                break;
            case 3:
                if (--Cursor < 0) { Cursor = 0; if (--Top < 0) Top = 0; }
                break;
            // Restore undoes every preview write, not only the one for this row.
            case 5: _snapshot.Restore(Character); CloseList(); break;
            case 4:
                // On true, the page flips to ammunition, the forced confirm reopens the list
                // there, and the Gunner's first ammunition goes back to the weapon bank.
                if (CharacterEquipRules.Confirm(_world!, Character, Row, Page, _snapshot))
                {
                    Page ^= 1; _forced = _refresh = true;
                    CharacterEquipRules.Unload(_world!.Inventory.Categories[1], Character);
                }
                _snapshot.Take(Character, Shown); CloseList();
                break;
        }
        return true;
    }
    /// <summary>
    /// Clears the world without calling Restore, so a previewed field stays in the record.
    /// </summary>
    public void Abandon() => _world = null;
}

public sealed class EquipSnapshot
{
    public int[] Guns { get; } = new int[4];
    public int[] Ammunition { get; } = new int[4];
    public int[] Accessories { get; } = new int[3];
    public int Weapon;
    public CharacterDisplayStats Shown;

    public void Take(CharacterState member, CharacterDisplayStats shown)
    {
        Weapon = member.WeaponId; member.ExtraGuns.CopyTo(Guns, 0); member.Ammunition.CopyTo(Ammunition, 0);
        member.Accessories.CopyTo(Accessories, 0);
        Shown = shown;
    }

    /// <summary>Puts the record back exactly, not only the selected field.</summary>
    public void Restore(CharacterState member)
    {
        member.WeaponId = Weapon;
        Guns.CopyTo(member.ExtraGuns, 0); Ammunition.CopyTo(member.Ammunition, 0); Accessories.CopyTo(member.Accessories, 0);
    }

    public int Field(int row, int page)
        => page == 0 ? row == 0 ? Weapon : Accessories[row - 1] : Ammunition[row];

    /// <summary>
    /// Row 0 is the main weapon and other rows are the extra gun at row minus 1; the result sets
    /// which ammunition class is listed.
    /// </summary>
    public int Gun(int row) => row == 0 ? Weapon : Guns[row - 1];
}

public static class CharacterEquipRules
{
    public const int WeaponBank = 1, AccessoryBank = 2, Rows = 4, Visible = 8, Gunner = 4, Listed = 201;
    /// <summary>
    /// Returned by ref so callers can read or overwrite the live slot: any nonzero page picks
    /// Ammunition[row], page 0 row 0 picks the weapon, and rows 1 to 3 pick Accessories[row - 1].
    /// </summary>
    public static ref int Field(CharacterState member, int row, int page)
        => ref page != 0 ? ref member.Ammunition[row] : ref (row == 0 ? ref member.WeaponId : ref member.Accessories[row - 1]);

    public static int Candidates(CharacterEquipmentCatalog catalog, ItemStack[] bank, int character, int row, int page,
        EquipSnapshot snapshot, int[] ids, int[] quantities)
    {
        bool weaponList = page != 0 || row == 0;
        Array.Clear(ids); Array.Clear(quantities);
        int bit = 1 << character, count = 0;
        if (weaponList)
        {
            var weapons = catalog.Weapons;
            int gun = page != 0 ? weapons[snapshot.Gun(row)].Class : 0;
            foreach (var stack in bank)
            {
                if ((uint)stack.Item >= weapons.Length) continue;
                var weapon = weapons[stack.Item];
                if ((weapon.Mask & bit) == 0) continue;
                // Weapons are ids below 50 with class under 5; ammunition is ids 50 and up of the
                // gun's class.
                bool listed = page != 0 ? weapon.Class == gun && stack.Item >= 50 : weapon.Class < 5 && stack.Item < 50;
                if (!listed) continue; ids[count] = stack.Item; quantities[count++] = stack.Quantity;
            }
            return count;
        }
        var accessories = catalog.Accessories;
        // group is the group of this row's current accessory; used ORs together the groups of all
        // three equipped accessories.
        int group = accessories[snapshot.Accessories[row - 1]].Group, used = 0;
        foreach (int accessory in snapshot.Accessories) used |= accessories[accessory].Group;
        count = 1;
        foreach (var stack in bank)
        {
            if ((uint)stack.Item >= accessories.Length) continue;
            var item = accessories[stack.Item];
            // Skips items not for this character, or whose group another equipped accessory holds
            // and this row does not: with this row in group 1 and another in group 2, a group 2
            // item is skipped while group 1 or group 0 items are listed.
            if ((item.Mask & bit) == 0 || item.Group != 0 && (group & item.Group) == 0 && (used & item.Group) != 0) continue;
            ids[count] = stack.Item; quantities[count++] = stack.Quantity;
        }
        return count;
    }

    /// <summary>
    /// Removes one of taken and adds one of returned, opening a stack in the first empty slot if
    /// none exists; an id of 0 means nothing on that side.
    /// </summary>
    public static void Exchange(ItemStack[] bank, int taken, int returned)
    {
        if (taken != 0)
            for (int slot = 0; slot < bank.Length; slot++)
                if (bank[slot].Item == taken) { bank[slot].Quantity = bank[slot].Quantity - 1 & 255; break; }
        if (returned != 0)
        {
            int slot = 0; while (slot < bank.Length && bank[slot].Item != returned) slot++;
            if (slot < bank.Length) bank[slot].Quantity = bank[slot].Quantity + 1 & 255;
            else for (slot = 0; slot < bank.Length; slot++)
                    if (bank[slot].Item == 0) { bank[slot] = new() { Item = returned, Quantity = 1 }; break; }
        }
        for (int slot = 0; slot < bank.Length; slot++)
            if (bank[slot].Quantity == 0) bank[slot].Item = 0; else if (bank[slot].Quantity >= 100) bank[slot].Quantity = 99;
    }

    /// <summary>
    /// True only when the Gunner changes the main weapon, which makes Frame open its ammunition
    /// list.
    /// </summary>
    public static bool Confirm(BramezoWorld world, CharacterState member, int row, int page, EquipSnapshot snapshot)
    {
        ref int field = ref Field(member, row, page);
        // taken is the previewed value now in the record; returned is the value from when the list
        // opened.
        int taken = field, returned = snapshot.Field(row, page);
        if (page != 0)
        {
            if (taken == 0) { field = returned; return false; }
            // Ammunition ids start at 50, so taken - 50 indexes the counter of the chosen
            // ammunition.
            ref int count = ref world.AmmunitionCounters[taken - 50];
            // Below 100 the old ammunition is not returned, and the counter ends at 100 either
            // way.
            if (count < 100) returned = 0; count = 100;
            Exchange(world.Inventory.Categories[WeaponBank], taken, returned);
            return false;
        }
        if (row == 0)
        {
            if (taken == 0) { field = returned; return false; }
            Exchange(world.Inventory.Categories[WeaponBank], taken, returned);
            return member.Id == Gunner;
        }
        Exchange(world.Inventory.Categories[AccessoryBank], taken, returned);
        return false;
    }

    public static void Unload(ItemStack[] bank, CharacterState member) => UnloadItem(bank, ref member.Ammunition[0]);

    internal static void UnloadItem(ItemStack[] bank, ref int field)
    {
        // Clears the field, then adds one to each stack holding the item, capped at 99, or else
        // puts a stack of one in the first empty slot.
        int item = field; bool found = false;
        field = 0;
        for (int slot = 0; slot < bank.Length; slot++)
            if (bank[slot].Item == item)
            {
                found = true;
                if (++bank[slot].Quantity > 99) bank[slot].Quantity = 99;
            }
        if (found) return;
        for (int slot = 0; slot < bank.Length; slot++) if (bank[slot].Item == 0) { bank[slot] = new() { Item = item, Quantity = 1 }; return; }
    }
}
