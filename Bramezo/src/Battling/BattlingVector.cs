namespace Bramezo.Battling;

/// <summary>A VECTOR-like point or direction: three 32-bit components, whole units or 12-bit
/// fractions as the caller keeps them.</summary>
public struct BattlingVector
{
    public int X;
    public int Y;
    public int Z;

    public BattlingVector(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
