namespace Bramezo.Combat;

/// <summary>Seated members, HP digits, and 96-unit fuel cells from SLUS_008.67
/// FUN_80020ffc with layout-derived offsets.</summary>
public static class GearPartyWindow
{
    public const int HpColumns = 3 * 24;     // FUN_80020454's 72 HP occurrences.
    public const int LayoutOffsets = 3 * 3;  // 800ec50c: type 2, then slots 1,0,2.

    /// <summary>Offset row: the number of seated members minus one, never
    /// below zero.</summary>
    public static int Layout(BattleState battle)
    {
        int seated = 0;
        for (int slot = 0; slot < 3; slot++)
            if (battle[slot].Filled) seated++;
        // No seated members gives row 0, the same as one member.
        return System.Math.Max(0, seated - 1);
    }

    /// <summary>One resident party block. Shade ranges over 0..2 as described
    /// on <see cref="PartyWindowGlyph"/>.</summary>
    public static bool Append(System.Span<PartyWindowGlyph> output, ref int count,
        System.ReadOnlySpan<int> hpColumns, System.ReadOnlySpan<int> offsets, int layout,
        int slot, long hp, long maxHp, long fuel)
    {
        // Table sizes are checked here, so the index arithmetic below stays in range.
        if (hpColumns.Length != HpColumns || offsets.Length != LayoutOffsets
            || (uint)layout > 2u || (uint)slot > 2u || hp is < 0 or > int.MaxValue
            || maxHp is < 0 or > int.MaxValue || fuel is < 0 or > short.MaxValue) return false;
        int dx = offsets[layout * 3 + slot];
        // Example with maxHp 800: hp 100 gets shade 2, hp 200 gets 1, hp 201 gets 0.
        int shade = hp <= maxHp / 8 ? 2 : hp <= maxHp / 4 ? 1 : 0;
        for (int digit = 0; digit < 5; digit++)
        {
            int divisor = digit switch { 0 => 10000, 1 => 1000, 2 => 100, 3 => 10, _ => 1 };
            if (digit < 4 && hp < divisor) continue;
            // The leading digit is the whole quotient rather than mod 10, so hp above 99999 yields
            // a value above 9.
            int value = digit == 0 ? (int)(hp / 10000) : (int)(hp / divisor % 10);
            // On this false return, count still includes the glyphs already written for this
            // block.
            if (value > 152 || count >= output.Length) return false;
            // Only the first five of each slot's 24 columns are read.
            output[count++] = new PartyWindowGlyph(103 + value, hpColumns[slot * 24 + digit] + dx, 16, shade);
        }
        for (int digit = 0; digit < 4; digit++)
        {
            int divisor = digit switch { 0 => 1000, 1 => 100, 2 => 10, _ => 1 };
            if (digit < 3 && fuel < divisor) continue;
            if (count >= output.Length) return false;
            // Slot blocks sit 96 apart; slot 1's units digit lands at dx + 188.
            output[count++] = new PartyWindowGlyph(131 + (int)(fuel / divisor % 10), dx + 74 + 96 * slot + 6 * digit, 37, 0);
        }
        return true;
    }
}
