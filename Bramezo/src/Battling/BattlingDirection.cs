namespace Bramezo.Battling;

/// <summary>SVECTOR-like unit direction (<c>SVECTOR_10</c>).</summary>
public struct BattlingDirection
{
    /// <summary>
    /// Three shorts with no pad word; BattlingProjectile adds DirectionPad separately.
    /// </summary>
    public short X;
    public short Y;
    public short Z;
}
