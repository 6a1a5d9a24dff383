namespace Bramezo.Battle;

/// <summary>
/// One subject the battle camera composes. Coordinates are 16.16 fixed point.
/// </summary>
public record struct BattleCameraSubject(bool Drawn, bool Hidden, bool Mounted,
                                         int X, int Y, int Z, short Height) {
    /// <summary>
    /// Arithmetic shift floors: 0x00038000 (3.5) gives 3, and -1.5 gives -2.
    /// </summary>
    public short WholeX => (short)(X >> 16);
    public short WholeY => (short)(Y >> 16);
    public short WholeZ => (short)(Z >> 16);
}
