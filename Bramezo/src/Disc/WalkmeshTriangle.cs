namespace Bramezo.Disc;

/// <summary>One walkmesh triangle: its three vertex indices, the neighbours across each edge (-1 for none), its material and flags, and the material's flags word.</summary>
public readonly record struct WalkmeshTriangle(short A, short B, short C, short AB, short BC, short CA, byte Material, byte Flags, uint MaterialFlags)
{
    public bool Walkable => (MaterialFlags & 0x800000u) == 0;
    public int BlockedClasses => (int)(MaterialFlags >> 5 & 7);
    public int JumpBlockedClasses => (int)(MaterialFlags >> 3 & 3);
    public bool Steep => (MaterialFlags & 0x400000u) != 0;
    public bool Slip => (MaterialFlags & 0x20000u) != 0;
    public bool Pushes => (MaterialFlags & 0xC000u) != 0;
    /// <summary>
    /// Two bits pick a speed of 4, 8, 16 or 32.
    /// </summary>
    public int PushSpeed => 4 << (int)(MaterialFlags >> 9 & 3);
    /// <summary>
    /// Three bits pick an eighth of a 4096-step turn, offset by 3072. So 0 gives 3072 and 2 wraps
    /// to 0.
    /// </summary>
    public int PushHeading => ((int)(MaterialFlags >> 11 & 7) * 512 + 3072) & 4095;
}
