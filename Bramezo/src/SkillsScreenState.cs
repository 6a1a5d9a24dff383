namespace Bramezo;

/// <summary>The original live deathblow list.</summary>
public sealed class SkillsScreenState
{
    private readonly AbilityCatalog _catalog;
    private BramezoWorld? _world;
    private readonly int[] _party = new int[3];

    /// <summary>The editable roster-independent skill tables read by the screen.</summary>
    public SkillsScreenState(AbilityCatalog catalog) => _catalog = catalog;
    /// <summary>Gets a value indicating whether the screen owns the field controller.</summary>
    public bool IsOpen => _world is not null;
    /// <summary>The selected visible character.</summary>
    public int Member { get; private set; }
    /// <summary>The selected character.</summary>
    public CharacterState Character => _world!.Roster.Get(_party[Member]);
    /// <summary>Renders the member's one deathblow row.</summary>
    public DeathblowRow Row(int row) => AbilityRules.Row(_catalog, Character, row, _world!.AdvancedDeathblows);

    /// <summary>Starts on the current main-menu character when eligible.</summary>
    public bool Open(MainMenuState menu, int member)
    {
        // Characters 7 and 8 cannot open the list, which keeps Member on a character with a table.
        if (IsOpen || menu.Campaign is not { } world || (uint)member >= 3 ||
            menu.Party[member] < 0 || AbilityRules.Listless(menu.Party[member]))
            return false;
        _world = world;
        menu.Party.CopyTo(_party);
        Member = member;
        return true;
    }

    private int Step(int slot, int direction)
    {
        do
            slot = (slot + direction + _party.Length) % _party.Length;
        while (_party[slot] < 0 || AbilityRules.Listless(_party[slot]));
        return slot;
    }

    /// <summary>Returns whether the screen closed on this frame.</summary>
    public bool Frame(int code)
    {
        if (!IsOpen)
            return false;
        switch (code)
        {
            case 9: Member = Step(Member, 1); break;
            case 10: Member = Step(Member, -1); break;
            // Closing returns false, the same result as a frame while closed.
            case 5: _world = null; return false;
        }
        return true;
    }

    /// <summary>Closes when the main loop breaks the party.</summary>
    public void Abandon() => _world = null;
}
