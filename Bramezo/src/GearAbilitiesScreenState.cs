/*
 * Runs a list of gear commands for a party member who has gear, one input code per Frame. Mode 1
 * lists ethers on a 12-cell grid, while mode 2 uses only the even cells of a two-column grid.
 * Choosing an entry enters a Target phase whose confirm heals the gear and spends fuel. A
 * one-frame Leave phase then returns to the list.
 */
namespace Bramezo;

public sealed class GearAbilitiesScreenState
{
    private enum Phase : byte { Closed, List, Target, Leave }
    public const int NoInput = 8, Columns = 2;
    private Phase _phase;
    private readonly GearMenuCatalog _catalog;
    private BramezoWorld? _world;
    private readonly int[] _party = new int[3];
    private readonly bool[] _gear = new bool[3];
    private readonly int[] _fuel = new int[3];

    public GearAbilitiesScreenState(GearMenuCatalog catalog, int mode)
    {
        if (mode is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(mode), "The Gear lists are modes 1 and 2 of 801ddf24.");
        _catalog = catalog; Mode = mode;
    }

    public int Mode { get; }
    public bool IsOpen => _phase != Phase.Closed;
    public bool Listing => _phase == Phase.List;
    public bool Targeting => _phase == Phase.Target;
    /// <summary>
    /// Target with too little fuel counts as settling, because its next frame switches to Leave.
    /// </summary>
    public bool Settling => _phase == Phase.Leave || (_phase == Phase.Target && Short);
    public int Member { get; private set; }
    public int Cursor { get; private set; }
    public int TargetMask { get; private set; }
    public AbilitiesScreenSound Sound { get; private set; }
    public CharacterState Character => _world!.Roster.Get(_party[Member]);
    public GearState Gear => Character.Gear;
    /// <summary>
    /// In mode 2, odd cells are empty and rows from 4 on show a placeholder with cost -1.
    /// </summary>
    public GearAbility Entry(int cell) => Mode != 1
        ? (cell & 1) != 0 ? default(GearAbility)
            : cell / Columns >= 4 ? new GearAbility("(not converted)", "", -1, false) : _catalog.Rows[Gear.Id][cell / Columns]
        : _catalog.Ethers[Gear.Id][cell];
    /// <summary>
    /// The first cell in mode 2 costs the fuel amount cached per member at Open.
    /// </summary>
    public int Cost(int cell) => Mode != 1
        ? (cell & 1) != 0 ? 0 : cell != 0 ? Entry(cell).Cost : _fuel[Member]
        : Entry(cell).Cost;

    public int Flag(int cell)
    {
        var member = Character;
        if (Mode == 1) return AbilityRules.Learned(member.Abilities3, cell) ? 1 : 0;
        if ((cell & 1) != 0 || !AbilityRules.Learned(member.GearCommandFlags, cell / Columns)) return 0;
        // Bit 128 marks a usable entry: only mode 2 cell 0, when learned and with fuel at least
        // its cost, returns 129; every other case gives 0 or 1.
        return cell != 0 || Gear.Fuel < _fuel[Member] ? 1 : 129;
    }
    private bool Short => Gear.Fuel - Cost(Cursor) < 0;

    public bool Open(MainMenuState menu, int member)
    {
        if (IsOpen || menu.Campaign is not { } world || (uint)member >= 3 || !menu.HasGear[member]) return false;
        menu.Party.CopyTo(_party); menu.HasGear.CopyTo(_gear);
        for (int slot = 0; slot < _party.Length; slot++) if (_gear[slot])
        {
            var gear = world.Roster.Get(_party[slot]).Gear;
            // Every gear holder in the party must pass Convertible, or the screen stays closed.
            if (!GearScreenState.Convertible(gear.Id)) return false;
            _fuel[slot] = GearMenuCatalog.RepairFuel(gear.MaxHp);
        }
        _world = world; Member = member; Cursor = TargetMask = 0; _phase = Phase.List; Sound = AbilitiesScreenSound.None;
        return true;
    }

    private int Step(int slot, int direction) => MainMenuState.StepGear(_gear, slot, direction);

    public bool Frame(int code)
    {
        Sound = AbilitiesScreenSound.None;
        switch (_phase)
        {
            case Phase.Closed: return false;
            case Phase.Leave: _phase = Phase.List; return true;
            case Phase.Target: FrameTarget(code); return true;
        }
        switch (code)
        {
            // Left and right move by single cells only in mode 1; up and down move by one row of
            // two cells, staying within cells 0 to 11.
            case 0: if (Mode != 2) Cursor = Math.Min(Cursor + 1, 11); break;
            case 2: if (Mode != 2) Cursor = Math.Max(Cursor - 1, 0); break;
            case 1: if (Cursor + Columns < 12) Cursor += Columns; break;
            case 3: if (Cursor - Columns >= 0) Cursor -= Columns; break;
            case 9: Member = Step(Member, 1); break;
            case 10: Member = Step(Member, -1); break;
            case 5: _phase = Phase.Closed; _world = null; return false;
            case 4:
                if ((Flag(Cursor) & 128) != 0) { TargetMask = Mask(); _phase = Phase.Target; }
                break;
        }
        return true;
    }

    private int Mask()
    {
        // A single-target entry covers only the current member; a party entry covers every
        // occupied slot.
        if (!Entry(Cursor).Party) return 1 << Member;
        int mask = 0;
        for (int slot = 0; slot < _party.Length; slot++) if (_party[slot] >= 0) mask |= 1 << slot;
        return mask;
    }

    private void FrameTarget(int code)
    {
        TargetMask = Mask();
        // Leaves at once if the cost would drive fuel below zero.
        if (Short) { _phase = Phase.Leave; return; }
        switch (code)
        {
            case 5: _phase = Phase.Leave; break;
            case 4:
                var source = Gear; var user = _world!.Roster.Get(_party[Member]).Gear;
                bool changed = false;
                for (int slot = 0; slot < _party.Length; slot++)
                    if ((TargetMask & 1 << slot) != 0 && _world.Roster.Get(_party[slot]).Gear.Hp != user.MaxHp)
                    {
                        // Adds a tenth of max HP, masked to 32 bits and capped at max: max 500 and
                        // HP 300 give 350.
                        long healed = source.Hp + source.MaxHp / 10 & 0xffffffffL;
                        source.Hp = source.MaxHp < healed ? source.MaxHp : healed;
                        changed = true;
                    }
                // Fuel is masked to 16 bits; if no slot qualified, no fuel is spent and the buzz
                // sound plays.
                if (changed) { source.Fuel = source.Fuel - Cost(Cursor) & 0xffffL; Sound = AbilitiesScreenSound.Used; }
                else Sound = AbilitiesScreenSound.Buzz;
                break;
        }
    }

    public void Abandon() { _phase = Phase.Closed; _world = null; }
}
