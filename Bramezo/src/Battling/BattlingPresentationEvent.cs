namespace Bramezo.Battling;

/// <summary>One queued presentation request. Fields per entry kind,
/// <c>FUN_8001AF64</c>.</summary>
public struct BattlingPresentationEvent
{
    /// <summary>
    /// 0xFF in Fighter means the request is not tied to a fighter.
    /// </summary>
    public const byte NoFighter = 0xFF;

    public BattlingPresentationKind Kind;
    public byte Fighter;
    public BattlingAnchor Anchor;
    public int Parameter;
    public int Flag;
    public BattlingVector Point;
}
