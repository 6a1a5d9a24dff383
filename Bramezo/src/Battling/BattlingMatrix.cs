namespace Bramezo.Battling;

/// <summary>A rotation matrix with a translation
/// (<c>FUN_8001F87C</c>).</summary>
public struct BattlingMatrix
{
    /// <summary>
    /// Rotation is in shorts and translation in ints, as in the PS1 GTE MATRIX.
    /// </summary>
    public short M00, M01, M02;
    public short M10, M11, M12;
    public short M20, M21, M22;
    public int Tx, Ty, Tz;
}
