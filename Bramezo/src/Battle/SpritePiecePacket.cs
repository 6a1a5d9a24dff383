namespace Bramezo.Battle;

/// <summary>One textured sprite piece: four screen-space corners with their texture coordinates, plus colour word, texture page, CLUT and subgroup.</summary>
public readonly record struct SpritePiecePacket(
    short X0, short Y0, short X1, short Y1, short X2, short Y2, short X3, short Y3,
    byte U0, byte V0, byte U1, byte V1, byte U2, byte V2, byte U3, byte V3,
    uint Colour, ushort Page, ushort Clut, int Subgroup)
{
    /// <summary>
    /// Flag bits sit above the low three bytes of the colour word: bit 24 here, bit 25 below.
    /// </summary>
    public bool Raw => (Colour & 0x01000000u) != 0;
    public bool SemiTransparent => (Colour & 0x02000000u) != 0;
    /// <summary>Semi-transparency rate field of the texture page; 0..3.</summary>
    public int Rate => (Page >> 5) & 3;
}
