namespace Bramezo.Battle;

// How a battle event script continues after one command.
public enum BattleEventFlow
{
    /// <summary>
    /// This enum is int-backed; Unknown is its zero value.
    /// </summary>
    Unknown,
    Next,
    Jump,
    Branch,
    Stop,
}
