namespace Bramezo.Field;

/// <summary>One particle prepared for output: colours are the raw record
/// bytes (section 3.5), screen coordinates are PSX screen space.</summary>
public struct FieldParticlePacket
{
    public byte R, G, B;
    /// <summary>
    /// Four corners stored as short X,Y pairs, in corner order 0-3.
    /// </summary>
    public short X0, Y0, X1, Y1, X2, Y2, X3, Y3;
}
