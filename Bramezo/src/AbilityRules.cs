using System.Text;

namespace Bramezo;

public static class AbilityRules
{
    /// <summary>The cell is learned and shown on the menu.</summary>
    public const int Shown = 1;
    /// <summary>The cell is selectable and affordable.</summary>
    public const int Enabled = Shown << 7;

    /// <summary>Whether a learned bit is set, with index 0 the highest of sixteen bits.</summary>
    public static bool Learned(int mask, int index) => (mask & (0x8000 >> index)) != 0;

    /// <summary>The cell flag combination in the field ether menu's priority order.</summary>
    public static int Flag(int learned, int usable, int cell, long resource, int cost)
        => !Learned(learned, cell) ? 0 : (usable & 1 << cell) == 0 || resource < cost ? Shown : Shown | Enabled;

    /// <summary>Reads the character's own learned mask and the ether's cost.</summary>
    public static int Flag(AbilityCatalog catalog, CharacterState member, int cell)
        => Flag(member.Abilities1, catalog.Usable[member.Id], cell, member.Ep, catalog.Ethers[member.Id][cell].Cost);

    /// <summary>Adds the caster's ether times power, wrapped to sixteen bits and clamped at max HP.</summary>
    public static void Heal(CharacterState caster, CharacterState target, int power)
    {
        // The mask binds looser than + and *, so it wraps the whole sum. For example, Hp 100 plus
        // Ether 12 times power 5 gives 160.
        var hp = target.Hp + caster.Ether * power & 0xFFFF;
        // The clamp runs after the wrap.
        target.Hp = target.MaxHp < hp ? target.MaxHp : hp;
    }

    /// <summary>The mean of the per-proficiency percentages over the nonzero requirements, where each part is capped at one hundred.</summary>
    public static int Progress(ReadOnlySpan<int> proficiency, ReadOnlySpan<int> requirements,
        int row, bool advanced)
    {
        // Rows 7 to 12 report zero progress unless advanced deathblows are on, so AbilityRules.Row
        // keeps them hidden.
        if (row >= AbilityCatalog.Proficiencies && !advanced)
            return 0;
        var value = 0;
        var parts = 0;
        for (var index = 0; index < AbilityCatalog.Proficiencies; index++)
        {
            var need = requirements[index];
            var have = proficiency[index];
            // A zero requirement leaves both the sum and the divisor unchanged.
            if (need == 0)
                continue;
            parts++;
            // A 0xFFFF requirement or an unstarted proficiency still counts as a part but adds
            // nothing, which lowers the mean.
            if (have != 0 && need != 0xFFFF)
                value += Math.Min((int)((uint)(have * 100) / (uint)need), 100);
        }
        // This is an integer mean. Parts of 100 and 40 give 70, and a row with no requirements
        // gives 0.
        return parts == 0 ? 0 : value / parts;
    }

    /// <summary>Learned cells show their AP cost, visible inactive cells show progress, hidden ones show neither.</summary>
    public static DeathblowRow Row(AbilityCatalog catalog, CharacterState member, int row, bool advanced)
    {
        var table = catalog.Skills[member.Id];
        if (Learned(member.Abilities0, row))
            return new(DeathblowRowState.Learned, table.Names[row],
                row < AbilityCatalog.Proficiencies ? table.Ap[row] : -1, 0);
        var percent = Progress(member.Proficiency, table.Requirements[row], row, advanced);
        // Below 50 percent the name is blanked, and the percent is still returned.
        return percent < 50 ? new(DeathblowRowState.Hidden, "", -1, percent)
            : new(DeathblowRowState.Learning, table.Names[row], -1, percent);
    }

    /// <summary>A deathblow's face buttons concatenated as cross, triangle, square glyphs.</summary>
    public static string Buttons(AbilityCatalog catalog, int row)
    {
        var table = catalog.Buttons;
        if (table is null)
            return "";
        var text = new StringBuilder();
        foreach (var glyph in table[row])
            text.Append(glyph switch { 249 => '✕', 250 => '△', _ => '□' });
        return text.ToString();
    }

    /// <summary>Characters 7 and 8 have no deathblow list.</summary>
    public static bool Listless(int character) => character is 7 or 8;
}
