namespace Bramezo;

// The main menu, its play-time and number panels, and its Status and Item submenus.

using System;

public static class MainMenuPanel
{
    // Blank where a leading digit is zero, except the last.
    public const int Blank = -1;
    public const int TimeDigits = 7, NumberDigits = 9, PartyDigits = 7;

    // Ticks per digit, from hundreds of hours down to units of seconds.
    private static readonly uint[] TimeUnits =
        { 21600000u, 2160000u, 216000u, 36000u, 3600u, 600u, 60u };

    /// <summary>
    /// Sixty ticks make a second. For example, 223380 ticks give the digits 0,0,1,0,2,0,3, shown as
    /// "001:02:03". digits needs at least seven entries.
    /// </summary>
    public static void TimeOfPlay(uint ticks, System.Span<int> digits)
    {
        // The first digit is not capped at 9; from 1000 hours on it holds a larger number.
        for (int i = 0; i < TimeDigits; i++) { digits[i] = (int)(ticks / TimeUnits[i]); ticks %= TimeUnits[i]; }
    }

    public static string TimeOfPlay(uint ticks)
    {
        Span<int> digits = stackalloc int[TimeDigits]; TimeOfPlay(ticks, digits);
        // Separators after the hours and after the minutes.
        return $"{digits[0]}{digits[1]}{digits[2]}:{digits[3]}{digits[4]}:{digits[5]}{digits[6]}";
    }

    // A leading zero is blanked before the first nonzero digit; the last zero survives.
    public static void Number(uint value, System.Span<int> digits)
    {
        uint divisor = 100000000;
        for (int i = 0; i < NumberDigits; i++) { digits[i] = (int)(value / divisor); value %= divisor; divisor /= 10; }
        // For 105 the digits end as six blanks, then 1, 0, 5. For zero they end as eight blanks,
        // then 0.
        for (int i = 1; i < NumberDigits; i++)
            if (digits[i] == 0) digits[i - 1] = Blank; else { if (digits[i - 1] == 0) digits[i - 1] = Blank; break; }
    }

    // The last `shown` digits as one unbroken value, leading blanks trimmed.
    public static string Number(uint value, int shown)
    {
        Span<int> digits = stackalloc int[NumberDigits];
        Number(value, digits);
        Span<char> text = stackalloc char[shown];
        // shown must be between 1 and 9. Higher digits are dropped, so 12345678 with shown 7 gives
        // "2345678".
        for (int i = 0; i < shown; i++) { int digit = digits[NumberDigits - shown + i]; text[i] = digit == Blank ? ' ' : (char)('0' + digit); }
        return new string(text).TrimStart();
    }

    // The remaining physical and ether experience, seven digits each.
    public static (string Physical, string Ether) ExperienceToNext(CharacterState member) =>
        (Number((uint)member.PhysicalExpRemaining, PartyDigits),
         Number((uint)member.EtherExpRemaining, PartyDigits));
}

/// <summary>The main menu's catalogue: eleven names and seven entries.</summary>
public sealed class MainMenuCatalog
{
    public const int Characters = 11;
    public string[] Names { get; }
    /// <summary>The Status submenu's three display strings.</summary>
    public string[] StatusOptions { get; }
    /// <summary>The inventory's items.</summary>
    public FieldItem[] Items { get; }
    public CharacterEquipmentCatalog Equipment { get; }
    /// <summary>The ability rules, present where the catalogue carries them.</summary>
    public AbilityCatalog Abilities { get; }
    /// <summary>The gear entry's lists and option table, present where the catalogue carries them.</summary>
    public GearMenuCatalog Gear { get; }

    public MainMenuCatalog(System.Text.Json.JsonElement source)
    {
        // A missing required property throws from GetProperty rather than producing a default.
        if (source.GetProperty("Schema").GetInt32() != 1) throw new System.ArgumentException("Unsupported main-menu catalogue.");
        Names = System.Text.Json.JsonSerializer.Deserialize<string[]>(source.GetProperty("Names"))!;
        if (Names.Length != Characters) throw new System.ArgumentException("The main menu names the eleven original characters.");
        StatusOptions = System.Text.Json.JsonSerializer.Deserialize<string[]>(source.GetProperty("StatusOptions"))!;
        if (StatusOptions.Length != 3) throw new System.ArgumentException("The original Status entry has three options.");
        Items = FieldItemRules.Load(source.GetProperty("Items"));
        Equipment = new CharacterEquipmentCatalog(source.GetProperty("Weapons"), source.GetProperty("Accessories"));

        // When Ethers is present, EtherUsable and Deathblows become required. Without Ethers,
        // Abilities stays null.
        if (source.TryGetProperty("Ethers", out var ethers))
            // The deathblow command lists are optional.
            Abilities = new AbilityCatalog(
                ethers,
                source.GetProperty("EtherUsable"),
                source.GetProperty("Deathblows"),
                source.TryGetProperty("DeathblowButtons", out var deathblowButtons) ? deathblowButtons : null);
        // When GearEquipment is present, the other four gear properties become required. Without
        // it, Gear stays null.
        if (source.TryGetProperty("GearEquipment", out var gear))
        {
            Gear = new GearMenuCatalog(gear, source.GetProperty("GearEthers"),
                source.GetProperty("GearOptionRows"), source.GetProperty("GearOptions"), source.GetProperty("Boarding"));
        }
        var entries = source.GetProperty("Entries");
        if (entries.GetArrayLength() != 7) throw new System.ArgumentException("The original main menu has seven entries.");
        Labels = new string[7];
        int i = 0;
        foreach (var entry in entries.EnumerateArray())
        {
            // Ids parse case-insensitively and must appear in enum order 0 to 6. This lets Entry's
            // cast of the cursor match the label at the same index. A duplicate or reordered entry
            // throws.
            if (!System.Enum.TryParse(entry.GetProperty("Id").GetString(), true, out MainMenuEntry id) || (byte)id != i)
                throw new System.ArgumentException("The main-menu entries are out of their original order.");
            Labels[i++] = entry.GetProperty("Label").GetString()!;
        }
    }

    public string[] Labels { get; }
}

/// <summary>The main menu: seven entries over up to three party slots.</summary>
public sealed class MainMenuState
{
    public const int Entries = 7;
    public const int PartySlots = 3;
    public int RememberedCursor { get; private set; }
    public BramezoWorld? Campaign { get; private set; }
    public bool IsOpen => Campaign != null;
    public int Cursor { get; private set; }
    /// <summary>
    /// This cast relies on the catalogue's check that entry ids match their index.
    /// </summary>
    public MainMenuEntry Entry => (MainMenuEntry)(byte)Cursor;
    public System.ReadOnlySpan<int> Party => _party;

    /// <summary>Per slot, whether that character has any gear to view - the set
    /// the Gear entry's member scan tests.</summary>
    public System.ReadOnlySpan<bool> HasGear => _gear;

    /// <summary>How many selectable members have gear; with none, the gear
    /// entry is refused.</summary>
    public int GearMembers { get; private set; }
    public int Members { get; private set; }

    public int Member { get; private set; }

    /// <summary>The mode the menu was opened in; mode 0 remembers the cursor.</summary>
    public int RequestMode { get; private set; }
    public bool GearVariant => Campaign is { GearBodyByte: not 0 };

    /// <summary>Set by the dispatch on the gear path; cleared on opening.</summary>
    public bool GearPilotPatched { get; set; }

    /// <summary>Opening waiting: the menu button pressed, the disabled-input bit
    /// clear, no request or open menu pending, on a control tick.</summary>
    public static bool Requested(int pressed, bool disabled, bool pending, bool controlTick) =>
        ((pressed & 0x10) != 0 && !disabled && !pending) && controlTick;

    public static bool Requested(BramezoFieldState field) =>
        Requested(field.Input.Pressed, field.MenuDisabled, field.MainMenuRequested || field.MenuOpen, field.PlayerControlTick);

    /// <summary>The original draws only while the field's dialogue drawn flag and
    /// the draw lock are both clear.</summary>
    public static bool OwnsFrame(bool dialogueOpen, bool locked) => !dialogueOpen && !locked;

    /// <summary>A request is dispatched only while the controlled entity's
    /// body flags bits 11 and 12 are clear.</summary>
    public static bool Dispatchable(bool requested, uint bodyFlags0) =>
        requested && (bodyFlags0 & 0x1800u /* bodyflags bits 11-12 */) == 0;

    /// <summary>
    /// The uint cast also rejects a negative ControlledEntity, so Entities is never indexed out of
    /// range.
    /// </summary>
    public static bool Dispatchable(BramezoFieldState field) =>
        (uint)field.ControlledEntity < (uint)field.Entities.Length &&
        Dispatchable(field.MainMenuRequested, field.Entities[field.ControlledEntity].Flags0);

    /// <summary>Steps to the next occupied party slot, wrapping.</summary>
    internal static int StepParty(int[] party, int slot, int direction)
    {
        // This loops forever unless some slot is occupied, which Open guarantees. direction must
        // be greater than minus the slot count so the modulo operand stays nonnegative.
        do { slot = (slot + direction + party.Length) % party.Length; } while (party[slot] < 0);
        return slot;
    }
    internal static int StepGear(bool[] gear, int slot, int direction)
    {
        // The same holds here; this is only valid while GearMembers is nonzero.
        do { slot = (slot + direction + gear.Length) % gear.Length; } while (!gear[slot]);
        return slot;
    }

    private readonly int[] _party = new int[3];
    private readonly bool[] _gear = new bool[3];
    public bool Open(BramezoWorld world, int requestMode)
    {
        if (IsOpen || world.Battle != null) return false;
        Members = GearMembers = 0;
        int first = -1;
        for (int slot = 0; slot < PartySlots; slot++)
        {
            _party[slot] = -1; _gear[slot] = false;
            if (slot >= world.Roster.Active.Count) continue;
            var member = world.Roster.Active[slot];
            if (!PartyOrganizationState.Selectable(world, member)) continue;
            _party[slot] = member.Id;
            Members++; if (first < 0) first = slot;
            if (member.Gear.Id >= 0) { _gear[slot] = true; GearMembers++; }
        }
        // With no selectable member the menu stays closed, although Members and the slot arrays
        // have already been rewritten.
        if (first < 0) return false;
        Member = first;
        RequestMode = requestMode;
        GearPilotPatched = false;
        // Only mode 0 restores the remembered cursor. Other modes start at entry 1, and Close
        // never saves their cursor.
        Cursor = requestMode == 0 ? RememberedCursor : 1;
        Campaign = world;
        return true;
    }

    public MainMenuResult Press(MainMenuInput input)
    {
        if (!IsOpen) return MainMenuResult.None;
        switch (input)
        {
            // Down decreases the cursor and wraps; Up increases and wraps.
            case MainMenuInput.Down: Cursor = Cursor == 0 ? Entries - 1 : Cursor - 1; return MainMenuResult.Moved;
            case MainMenuInput.Up: Cursor = Cursor + 1 >= Entries ? 0 : Cursor + 1; return MainMenuResult.Moved;
            case MainMenuInput.Cancel: Close(); return MainMenuResult.Closed;
            case MainMenuInput.Accept:
                // The gear entry with no member holding gear is refused and
                // does not enter.
                if (Entry == MainMenuEntry.Gear && GearMembers == 0) return MainMenuResult.Refused;
                // Entry 0 acts as an exit: accepting it closes the menu, and in mode 0 this
                // remembers cursor 0. The gear refusal above is tested first.
                if (Cursor == 0) { Close(); return MainMenuResult.Closed; }
                return MainMenuResult.Entered;
            default: return MainMenuResult.None;
        }
    }

    public void Close()
    {
        if (!IsOpen) return;
        if (RequestMode == 0) RememberedCursor = Cursor;
        Campaign = null;
    }
}

/// <summary>The Status submenu: three options over the party's members, with
/// the derived stats of the member shown.</summary>
public sealed class StatusScreenState
{
    public const int Options = 3;
    private readonly CharacterEquipmentCatalog _equipment;
    private readonly int[] _party = new int[3];
    private BramezoWorld? _world;
    private int _shown;

    public StatusScreenState(CharacterEquipmentCatalog equipment) => _equipment = equipment;

    public bool IsOpen => _world != null;
    public int Member { get; private set; }
    public int Cursor { get; private set; }
    public StatusOption Option => (StatusOption)(byte)Cursor;
    public CharacterState Character => _world!.Roster.Get(_party[Member]);

    /// <summary>The derived panel, recalculated for the member shown on opening
    /// Status, on selecting another member, and on returning to it - never on
    /// a cursor move.</summary>
    public CharacterDisplayStats Shown { get; private set; }
    /// <summary>How many times the panel has been recalculated.</summary>
    public int Recalculations { get; private set; }

    public bool Open(MainMenuState menu)
    {
        if (IsOpen || menu.Campaign is not { } world) return false;
        menu.Party.CopyTo(_party);
        int first = 0;
        while (first < _party.Length && _party[first] < 0) first++;
        if (first == _party.Length) return false;
        _world = world;
        Member = first;
        // Status opens on the third option.
        Cursor = 2;
        _shown = -1;
        Show();
        return true;
    }

    private void Show()
    {
        // In a one-member party, stepping returns the same slot, so no recalculation happens.
        if (_shown == Member) return;
        // Recalculate updates the character before Display reads it.
        _equipment.Recalculate(Character);
        Shown = CharacterEquipmentCatalog.Display(Character);
        _shown = Member;
        Recalculations++;
    }

    private int Step(int slot, int direction) => MainMenuState.StepParty(_party, slot, direction);

    public StatusScreenResult Press(int code)
    {
        if (!IsOpen) return StatusScreenResult.None;
        switch (code)
        {
            // Code 1 moves the cursor back and code 3 moves it forward.
            case 1: Cursor = Cursor == 0 ? Options - 1 : Cursor - 1; return StatusScreenResult.Moved;
            case 3: Cursor = Cursor + 1 < Options ? Cursor + 1 : 0; return StatusScreenResult.Moved;
            case 9:
                Member = Step(Member, 1);
                Show();
                return StatusScreenResult.Member;
            case 10:
                Member = Step(Member, -1);
                Show();
                return StatusScreenResult.Member;
            case 5: _world = null; return StatusScreenResult.Closed;
            case 4:
                // Characters 7 and 8 are refused the Skills option.
                if (Option == StatusOption.Skills && Character.Id is 7 or 8) return StatusScreenResult.Refused;
                return StatusScreenResult.Entered;
            default: return StatusScreenResult.None;
        }
    }

    /// <summary>Returning from a submenu recalculates the member shown.</summary>
    public void Returned() { _shown = -1; Show(); }

    /// <summary>
    /// This closes without recalculating or returning a result.
    /// </summary>
    public void Abandon() => _world = null;
}

/// <summary>The Item submenu: a two-column grid of the inventory's first bank.
/// A press marks a stack, a second press on another stack swaps the two, and a
/// second press on the marked, usable stack targets party members with it.</summary>
public sealed class ItemsScreenState
{
    public const int Bank = 0;
    public const int Visible = 16; // Two columns of eight rows.
    public const int NoMark = 255;
    public const int NoInput = 8;
    private const int Columns = 2;

    /// <summary>The last scroll position; zero when the filled stacks fit the grid.</summary>
    public int Limit { get; private set; }
    /// <summary>The marked index, or NoMark.</summary>
    public int Mark { get; private set; } = NoMark;

    private readonly FieldItem[] _items;
    private BramezoWorld? _world;
    private int _drawn;
    private int _index;
    private int _result;
    private int _requestMode;
    private int _start;
    private bool _redraw;
    private FieldItem _item;

    public bool IsOpen => _phase != Phase.Closed;
    public bool Targeting => _phase == Phase.Target;
    public bool Listing => _phase == Phase.List;
    public FieldItem Using => _item;
    public bool Settling => _phase == Phase.Leave || (_phase == Phase.Target && Stack(_index).Quantity == 0);

    public ItemsScreenState(FieldItem[] items)
    {
        _items = items;
    }
    private readonly int[] _party = new int[3];

    public int Cursor { get; private set; }
    public int Scroll { get; private set; }
    public int Member { get; private set; }
    public int TargetMask { get; private set; }
    public ItemsScreenSound Sound { get; private set; }
    public ref ItemStack Stack(int index) => ref _world!.Inventory.Categories[Bank][index];
    public FieldItem Item(int index) => _items[Stack(index).Item];
    public bool Usable(int index) => Stack(index).Item != 0 && FieldItemRules.Usable(Item(index), _requestMode);
    public int Index => Scroll * Columns + Cursor;

    public bool Open(MainMenuState menu)
    {
        // The bank must hold exactly 150 stacks. The category count is tested first, so indexing
        // bank 0 cannot throw.
        if (IsOpen || menu.Campaign is not { } world || world.Inventory.Categories.Length == 0 || world.Inventory.Categories[Bank].Length != 150) return false;
        _world = world;
        menu.Party.CopyTo(_party);
        Member = _start = menu.Member;
        _requestMode = menu.RequestMode;
        int last = -1;
        for (int i = 0; i < world.Inventory.Categories[Bank].Length; i++)
            if (world.Inventory.Categories[Bank][i].Item != 0) last = i;
        // Worked example: if the last filled stack is 39, Limit is (39-16)/2+1 = 12, and scroll 12
        // shows stacks 24 to 39. One scroll step is one row of two stacks.
        Limit = last < Visible ? 0 : (last - Visible) / Columns + 1;
        Cursor = Scroll = 0; Mark = NoMark; _drawn = NoMark;
        _phase = Phase.List; Sound = ItemsScreenSound.None;
        return true;
    }

    /// <summary>Blank/clear/cap the visible stacks: an empty item has no
    /// quantity, a zero quantity has no item, and quantities stop at 99.</summary>
    private void Normalise()
    {
        var stacks = _world!.Inventory.Categories[Bank];
        // Only the sixteen stacks in view are touched. Stacks elsewhere keep their raw values
        // until they are scrolled into view.
        for (int i = Scroll * Columns; i < Scroll * Columns + Visible && i < stacks.Length; i++)
        {
            if (stacks[i].Item == 0) stacks[i].Quantity = 0;
            else if (stacks[i].Quantity == 0) stacks[i].Item = 0;
            else if (stacks[i].Quantity > 99) stacks[i].Quantity = 99;
        }
    }

    private int Step(int slot, int direction)
    {
        do { slot = (slot + direction + _party.Length) % _party.Length; } while (_party[slot] < 0);
        return slot;
    }

    private void FrameTarget(int code)
    {
        if (_redraw) { Normalise(); _redraw = false; }
        ref var selected = ref Stack(_index);
        TargetMask = Mask();
        // A stack emptied by use leaves targeting, reporting the last targets.
        if (selected.Quantity == 0) { _result = TargetMask; _phase = Phase.Leave; return; }
        // The emptied check above runs before the input is read, so a press on the frame that
        // finds the stack empty is dropped.
        switch (code)
        {
            case 1: Member = Step(Member, 1); TargetMask = Mask(); break;
            case 3: Member = Step(Member, -1); TargetMask = Mask(); break;
            case 5: _result = 0; _phase = Phase.Leave; break;
            case 4:
                var item = Item(_index);
                bool any = false;
                for (int t = 0; t < _party.Length; t++)
                    if ((TargetMask & (1 << t)) != 0) any |= !FieldItemRules.Apply(_world!, _world!.Roster.Get(_party[t]), item);
                if (any) { Sound = ItemsScreenSound.Used; if (--selected.Quantity == 0) selected.Item = 0; }
                else Sound = ItemsScreenSound.Buzz;
                _redraw = true;
                break;
        }
    }

    private int Mask()
    {
        // Mask bits are party slot positions, not character ids. A party-wide item sets every
        // occupied slot.
        if (!_item.Party) return 1 << Member;
        int mask = 0; for (int slot = 0; slot < _party.Length; slot++) if (_party[slot] >= 0) mask |= 1 << slot;
        return mask;
    }

    public bool Frame(int code)
    {
        // Sound holds only the sound of the frame just run.
        Sound = ItemsScreenSound.None;
        switch (_phase)
        {
            case Phase.Closed: return false;
            case Phase.Leave:
                // Only a nonzero result resets _drawn to force normalisation on return to the
                // list. A cancel, whose result is 0, skips it.
                if (_result != 0) _drawn = NoMark;
                Mark = NoMark;
                _phase = Phase.List;
                return true;
            case Phase.Target: FrameTarget(code); return true;
        }
        // The window is normalised once per scroll position, before the input is read. A scroll
        // made on this frame is normalised on the next one.
        if (Scroll != _drawn) { Normalise(); _drawn = Scroll; }
        switch (code)
        {
            // Passing the last cell scrolls one row and sets the cursor to 14, the start of the
            // bottom row, so the index advances by exactly one. Code 2 mirrors this: it scrolls up
            // and sets the cursor to 1.
            case 0: if (Cursor + 1 < Visible) Cursor++; else if (Scroll + 1 <= Limit) { Scroll++; Cursor = Visible - Columns; } break;
            case 1: if (Cursor + Columns < Visible) Cursor += Columns; else if (Scroll + 1 <= Limit) Scroll++; break;
            case 2: if (Cursor - 1 >= 0) Cursor--; else if (Scroll - 1 >= 0) { Scroll--; Cursor = 1; } break;
            case 3: if (Cursor - Columns >= 0) Cursor -= Columns; else if (Scroll - 1 >= 0) Scroll--; break;
            case 9: Scroll = Math.Min(Scroll + 8, Limit); break;
            case 10: Scroll = Math.Max(Scroll - 8, 0); break;
            case 4:
                // With a mark set, pressing another stack swaps the two. The tuple assignment
                // reads both stacks before writing either, and _drawn is reset so the window is
                // normalised on the next frame. Empty stacks may be marked and swapped too.
                if (Mark == NoMark) Mark = Index;
                else if (Mark == Index)
                {
                    // Re-selecting the marked, usable item enters the target
                    // mode; otherwise the mark clears.
                    if (!Usable(Index)) Mark = NoMark;
                    else
                    {
                        // _redraw makes the first target frame normalise the window. The target
                        // member restarts at the main menu's member, not at the last one targeted.
                        _index = Index; _item = Item(Index); _redraw = true;
                        _phase = Phase.Target; Member = _start; TargetMask = Mask();
                    }
                }
                else { (Stack(Index), Stack(Mark)) = (Stack(Mark), Stack(Index)); _drawn = NoMark; Mark = NoMark; }
                break;
            case 5:
                // Cancel without a mark closes the window; with one, clears it.
                if (Mark == NoMark) { _phase = Phase.Closed; _world = null; return false; }
                Mark = NoMark;
                break;
        }
        return true;
    }

    public void Abandon() { _phase = Phase.Closed; _world = null; }

    private enum Phase : byte { Closed, List, Target, Leave }
    private Phase _phase = Phase.Closed;
}
