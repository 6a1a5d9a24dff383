namespace Bramezo.Field;

/// <summary>
/// A fixed-point world vector; <see cref="Integer"/> drops the 16 fraction bits of each component.
/// </summary>
public readonly record struct Fixed3(int X, int Y, int Z)
{
    /// <summary>
    /// The shift is arithmetic, so -0x8000 becomes -1, not 0.
    /// </summary>
    public Fixed3 Integer => new(X >> 16, Y >> 16, Z >> 16);

    public override string ToString() => $"({X}, {Y}, {Z})";
}
