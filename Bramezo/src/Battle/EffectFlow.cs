namespace Bramezo.Battle;

// How a battle effect script continues after one command.
public enum EffectFlow : byte
{
    /// <summary>
    /// Next is zero, so a default flow continues with the next command.
    /// </summary>
    Next,
    Draw,
    End,
    Hold,
    Restart,
    Jump,
    Call,
    Return,
    Loop,
    Branch,
    Wait,
    Callback,
}
