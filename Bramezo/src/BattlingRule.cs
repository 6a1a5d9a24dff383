namespace Bramezo;

// The rule set of a battling session.
public enum BattlingRule : byte
{
    /// <summary>
    /// Bout is zero and is the default rule.
    /// </summary>
    Bout,
    Practice,
    Tutorial,
}
