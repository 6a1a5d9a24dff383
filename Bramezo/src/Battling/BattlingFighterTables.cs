using System;

namespace Bramezo.Battling;

/// <summary>
/// The fighter lookup tables: the two D-pad tables indexed by the held input's top nibble, the
/// combo tree (two successor states per state), plus the arctangent table.
/// </summary>
public sealed class BattlingFighterTables
{
    /// <summary>Table width ‚Äî the D-pad nibble indexes both tables.</summary>
    public const int DigitalEntries = 16;

    /// <summary>Combo tree entries: two per state.</summary>
    public const int ComboTreeEntries = 32;

    /// <summary>The fixed-point arctangent table.</summary>
    public readonly BattlingArctangent Arctangent;

    private readonly byte[] _digitalX;
    private readonly byte[] _digitalY;
    private readonly byte[] _comboTree;

    /// <summary>Build the tables from extracted bytes; sizes must match the fixed extents.</summary>
    public BattlingFighterTables(
        BattlingArctangent arctangent,
        ReadOnlySpan<byte> digitalX,
        ReadOnlySpan<byte> digitalY,
        ReadOnlySpan<byte> comboTree)
    {
        // Both axis tables must hold exactly 16 entries. A ushort shifted right by 12 is always
        // 0..15, so any held input indexes in range. For example, 0xF000 >> 12 reads entry 15.
        if (digitalX.Length != DigitalEntries || digitalY.Length != DigitalEntries)
            throw new ArgumentException(
                $"The d-pad axis tables have {DigitalEntries} entries each.");
        // 32 entries cover 16 states with two successors each. NextCombo reads index state * 2 for
        // attack A and state * 2 + 1 otherwise.
        if (comboTree.Length != ComboTreeEntries)
            throw new ArgumentException(
                $"The combo tree has {ComboTreeEntries} entries.",
                nameof(comboTree));

        // Reject a tree byte that names a state outside the combo table.
        foreach (byte state in comboTree)
        {
            // Every successor must be 0..14. NextCombo(14, false) then reads index 29, and state
            // 15 would read at most 31, both within the 32 entries. A state passed in from outside
            // the tree above 15 would index past the end.
            if (state >= 15)
                throw new ArgumentException(
                    "A combo tree entry names a state outside the combo table.",
                    nameof(comboTree));
        }

        // The spans are checked first, so a bad table reports its own error even when arctangent
        // is also null.
        Arctangent = arctangent ?? throw new ArgumentNullException(nameof(arctangent));
        // ToArray copies the spans, so later changes to the caller's buffers do not reach these
        // tables.
        _digitalX  = digitalX.ToArray();
        _digitalY  = digitalY.ToArray();
        _comboTree = comboTree.ToArray();
    }

    /// <summary>X component of a held input's D-pad table.</summary>
    public byte DigitalX(ushort held) => _digitalX[held >> 12];

    /// <summary>Y component of a held input's D-pad table.</summary>
    public byte DigitalY(ushort held) => _digitalY[held >> 12];

    /// <summary>Combo successor ‚Äî the attack picks one of the state's two entries.</summary>
    public byte NextCombo(byte state, bool attackA) => _comboTree[state * 2 + (attackA ? 0 : 1)];
}
