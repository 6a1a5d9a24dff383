namespace Bramezo.Battle;

// How a gear script continues after one command.
public enum GearFlow : byte
{
    /// <summary>
    /// Next is zero and is the default flow.
    /// </summary>
    Next,
    Stop,
    Wait,
    Jump,
    Branch,
    Call,
    End,
}
