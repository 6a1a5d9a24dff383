namespace Bramezo;

/// <summary>The original field ether menu.</summary>
public sealed class AbilitiesScreenState
{
    /// <summary>Result code when no controller input matched a binding.</summary>
    public const int NoInput = 8;
    /// <summary>Twelve ethers use six rows in two columns.</summary>
    public const int Columns = 2;
    /// <summary>
    /// Leave lasts one frame, then returns to List without reading input.
    /// </summary>
    private enum Phase : byte { Closed, List, Target, Leave }
    private Phase _phase;
    private readonly AbilityCatalog _catalog;
    private BramezoWorld? _world;
    private int _start;
    private readonly int[] _party = new int[3];

    /// <summary>Reads the ether tables from the catalog.</summary>
    public AbilitiesScreenState(AbilityCatalog catalog) => _catalog = catalog;
    /// <summary>Gets a value indicating whether the menu or its exit is open.</summary>
    public bool IsOpen => _phase != Phase.Closed;
    /// <summary>Gets a value indicating whether the cell list receives the field controller.</summary>
    public bool Listing => _phase == Phase.List;
    /// <summary>Gets a value indicating whether the occupied-slot target row is active.</summary>
    public bool Targeting => _phase == Phase.Target;
    /// <summary>Gets a value indicating whether target entry is leaving or about to leave.</summary>
    public bool Settling => _phase == Phase.Leave || (_phase == Phase.Target && Short);
    /// <summary>Selected party slot.</summary>
    public int Member { get; private set; }
    /// <summary>Selected ether cell.</summary>
    public int Cursor { get; private set; }
    /// <summary>Single target slot.</summary>
    public int Target { get; private set; }
    /// <summary>Three target flags used by all-party effects.</summary>
    public int TargetMask { get; private set; }
    /// <summary>The completed one-frame use or buzzer request.</summary>
    public AbilitiesScreenSound Sound { get; private set; }
    /// <summary>The selected owner.</summary>
    public CharacterState Character => _world!.Roster.Get(_party[Member]);
    /// <summary>One edited original ether cell.</summary>
    public FieldEther Ether(int cell) => _catalog.Ethers[Character.Id][cell];
    /// <summary>The highlighted ether.</summary>
    public FieldEther Using => Ether(Cursor);
    /// <summary>Original two-column display flags for one cell.</summary>
    public int Flag(int cell) => AbilityRules.Flag(_catalog, Character, cell);
    /// <summary>
    /// This is checked on every target frame, so targeting ends as soon as EP falls below the
    /// highlighted cost.
    /// </summary>
    private bool Short => Character.Ep - Using.Cost < 0;

    /// <summary>Starts at the slot previously used by the main menu.</summary>
    public bool Open(MainMenuState menu, int member)
    {
        // The unsigned cast also rejects negative slots, and the slot must be occupied.
        if (IsOpen || menu.Campaign is not { } world || (uint)member >= 3 || menu.Party[member] < 0)
            return false;
        _world = world;
        // This is a snapshot, so party changes made in the main menu are not seen until the menu
        // is reopened.
        menu.Party.CopyTo(_party);
        Member = member;
        // The main menu's current slot becomes the first target each time targeting starts, while
        // Member stays the caster.
        _start = menu.Member;
        Cursor = 0;
        Target = _start;
        TargetMask = 0;
        _phase = Phase.List;
        Sound = AbilitiesScreenSound.None;
        return true;
    }

    private int Step(int slot, int direction) => MainMenuState.StepParty(_party, slot, direction);
    private int Mask()
    {
        // A single target is one bit. A party effect sets a bit for each occupied slot, so slots 0
        // and 2 give 0b101.
        if (!Using.Party)
            return 1 << Target;
        var value = 0;
        for (var slot = 0; slot < _party.Length; slot++)
            if (_party[slot] >= 0)
                value |= 1 << slot;
        return value;
    }

    /// <summary>Advances the original list, target, and two-frame leave states.</summary>
    public bool Frame(int code)
    {
        // A Used or Buzz request therefore lasts exactly one frame.
        Sound = AbilitiesScreenSound.None;
        switch (_phase)
        {
            case Phase.Closed: return false;
            case Phase.Leave: _phase = Phase.List; return true;
            case Phase.Target: FrameTarget(code); return true;
        }

        switch (code)
        {
            // Left and right move one cell with clamping. Up and down move a whole row of two and
            // are ignored at the edges, so cell 11 stays put on down.
            case 0: Cursor = Math.Min(Cursor + 1, AbilityCatalog.Cells - 1); break;
            case 2: Cursor = Math.Max(Cursor - 1, 0); break;
            case 1: if (Cursor + Columns < AbilityCatalog.Cells) Cursor += Columns; break;
            case 3: if (Cursor - Columns >= 0) Cursor -= Columns; break;
            case 9: Member = Step(Member, 1); break;
            case 10: Member = Step(Member, -1); break;
            // Closing drops the world, and false reports the close to the caller.
            case 5:
                _phase = Phase.Closed;
                _world = null;
                return false;
            case 4:
                // Enabled requires the cell to be learned, marked usable and affordable.
                if ((Flag(Cursor) & AbilityRules.Enabled) != 0)
                {
                    Target = _start;
                    TargetMask = Mask();
                    _phase = Phase.Target;
                }
                break;
        }

        return true;
    }

    private void FrameTarget(int code)
    {
        TargetMask = Mask();
        // A short caster leaves before input is read, so nothing can be cast without enough EP.
        if (Short)
        {
            _phase = Phase.Leave;
            return;
        }

        switch (code)
        {
            case 1: Target = Step(Target, 1); TargetMask = Mask(); break;
            case 3: Target = Step(Target, -1); TargetMask = Mask(); break;
            case 5: _phase = Phase.Leave; break;
            case 4:
                var caster = Character;
                var ether = Using;
                var healed = false;
                for (var slot = 0; slot < _party.Length; slot++)
                {
                    if ((TargetMask & 1 << slot) == 0)
                        continue;
                    var target = _world!.Roster.Get(_party[slot]);
                    // Targets at full HP are skipped and do not count, so an all-full selection
                    // buzzes and costs nothing.
                    if (target.Hp == target.MaxHp)
                        continue;
                    AbilityRules.Heal(caster, target, ether.Power);
                    healed = true;
                }
                if (healed)
                {
                    // EP was at least the cost this frame, so the result is not negative. For
                    // example, 30 EP minus a cost of 8 leaves 22.
                    caster.Ep = caster.Ep - ether.Cost & 0xFFFF;
                    Sound = AbilitiesScreenSound.Used;
                }
                else
                    Sound = AbilitiesScreenSound.Buzz;
                break;
        }
    }

    /// <summary>Closes both phases when the original party breakup ends the field state.</summary>
    public void Abandon()
    {
        // This closes from any phase, including Leave, with no extra frame.
        _phase = Phase.Closed;
        _world = null;
    }
}
