namespace Bramezo.Battling;

/// <summary>Both pads for one contest tick, copied at
/// <c>FUN_80024B00</c>.</summary>
public struct BattlingPadSample
{
    /// <summary>
    /// First is pad one and Second is pad two; both are copied each tick.
    /// </summary>
    public BattlingPad First;
    public BattlingPad Second;
}
