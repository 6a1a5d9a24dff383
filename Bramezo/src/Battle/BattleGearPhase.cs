namespace Bramezo.Battle;

/// <summary>An event actor's gear action (OP23): not started, running on the host, or reported done.</summary>
public static class BattleGearPhase
{
    /// <summary>No action runs; the next OP23 starts one.</summary>
    public const byte Pending = 0;

    /// <summary>Started; the host has not yet reported it finished.</summary>
    public const byte Acting = 1;

    /// <summary>Reported finished; the next OP23 retires it.</summary>
    public const byte Finished = 2;
}
