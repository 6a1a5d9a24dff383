/*
 * Holds one projected particle quad: index, last-corner depth, four screen corners, colour, page
 * and four UV halfwords; Slot is depth divided by 16.
 */
using Bramezo;

namespace Bramezo;

public readonly record struct WorldMapParticlePacket(
    int Index,
    int Depth,
    short X0,
    short Y0,
    short X1,
    short Y1,
    short X2,
    short Y2,
    short X3,
    short Y3,
    byte R,
    byte G,
    byte B,
    ushort Page,
    ushort Uv0,
    ushort Uv1,
    ushort Uv2,
    ushort Uv3)
{
    /// <summary>The depth table slot it sorts into.</summary>
    public int Slot => Depth >> 4;
}
