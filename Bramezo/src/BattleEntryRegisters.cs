namespace Bramezo;

/// <summary>The field's battle-entry register: the entry effect the next battle opens with.</summary>
public sealed class BattleEntryRegisters
{
    /// <summary>The selected entry effect; Encounter until a script picks another.</summary>
    public BattleEntryMode Selected { get; set; } = BattleEntryMode.Encounter;

    /// <summary>An entry effect from a script register; only modes 0 to 5 exist (8005954c).</summary>
    public static BattleEntryMode Mode(long value) =>
        value is < 0 or > (long)BattleEntryMode.Scripted
            ? throw new ArgumentOutOfRangeException(nameof(value), value, "Battle entry modes are 0..5.")
            : (BattleEntryMode)value;
}
