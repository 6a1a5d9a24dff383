namespace Bramezo.Combat;

/// <summary>Party VDF group-0 abbreviation at SLUS 8007fb9c–8007fd48.</summary>
/// <remarks>FUN_80020ffc rasterizes the Ramdump-reloaded label at (32,65): nine
/// cells, left-aligned fuel digits, a second incrementing origin for the
/// right-aligned capacity digits, then terminal slash 156.</remarks>
public static class GearFuelLine
{
    /// <summary>Always nine SCUS cells; not a fuel or mount bit.</summary>
    public const int Capacity = 9;

    /// <summary>FUN_80020ffc's current-party-slot gate with SCUS 8007fb9c's raw
    /// `uwR != 7`; out-of-bank means no mount by definition.</summary>
    public static bool Visible(BattleState battle) => Visible(battle, battle.Cycle.Slot);

    public static bool Visible(BattleState battle, int slot)
    {
        // One unsigned compare rejects negative slots and slots above 2 alike.
        if ((uint)slot > 2u) return false;
        BattleParticipant participant = battle[slot];
        // Character 7 never shows the fuel line, even when filled and mounted.
        return participant.Filled && participant.Mounted && participant.Character.Id != 7;
    }

    /// <summary>Rasterizes the abbreviation in SCUS order; the caller chooses
    /// whichever of Visible/RAM 8007ff28 resident UI mode owns the block.</summary>
    public static bool Append(System.Span<PartyWindowGlyph> output, ref int count,
        long fuel, long maxFuel)
    {
        // Nine free cells are needed: at most four fuel digits, four capacity digits and the
        // slash.
        if (fuel is < 0 or > ushort.MaxValue || maxFuel is < 0 or > ushort.MaxValue
            || output.Length - count < Capacity) return false;
        for (int i = 0; i < 4; i++)
        {
            int divisor = i switch { 0 => 1000, 1 => 100, 2 => 10, _ => 1 };
            // Leading zeros are skipped but the units digit is always drawn, so zero fuel shows
            // one "0".
            if (i < 3 && fuel < divisor) continue;
            // Each fuel digit keeps its own column, so fuel 40 lands at x 48 and 56.
            output[count++] = new PartyWindowGlyph(146 + (int)(fuel / divisor % 10), 32 + 8 * i, 204, 0);
        }
        for (int i = 0, x = 72; i < 4; i++)
        {
            int divisor = i switch { 0 => 1000, 1 => 100, 2 => 10, _ => 1 };
            if (i < 3 && maxFuel < divisor) continue;
            // Capacity digits pack from x 72 because x advances only per drawn glyph; 250 uses 72,
            // 80, 88.
            output[count++] = new PartyWindowGlyph(146 + (int)(maxFuel / divisor % 10), x, 204, 0);
            x += 8;
        }
        output[count++] = new PartyWindowGlyph(156, 65, 204, 0);
        return true;
    }
}
