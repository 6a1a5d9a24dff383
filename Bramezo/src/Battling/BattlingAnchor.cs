namespace Bramezo.Battling;

/// <summary>Anchor of a per-tick events entry, <c>FUN_8001AF64</c>.</summary>
public enum BattlingAnchor : byte
{
    /// <summary>
    /// Byte-backed; values 0 to 3 are the only anchors named.
    /// </summary>
    None = 0,
    Position = 1,
    BodyTop = 2,
    Point = 3,
}
