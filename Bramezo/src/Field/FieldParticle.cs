/*
 * Holds one particle's mutable state as public fields: position, velocity and a third int vector,
 * size and colour with matching delta fields, texture clut and page, and fixed-length packet,
 * corner and texel arrays.
 */
namespace Bramezo.Field;

/// <summary>A field particle record.</summary>
public sealed class FieldParticle
{
    public ushort Live;

    public ushort Birth;

    public ushort Life;

    public short Angle;

    public int X, Y, Z;
    public int Vx, Vy, Vz;
    public int Gx, Gy, Gz;

    public short Width;

    public short Height;

    public short Depth;

    public short WidthDelta;

    public short HeightDelta;

    public short DepthDelta;

    public byte R, G, B;

    public byte RedDelta, GreenDelta, BlueDelta;

    public ushort Clut;

    public ushort Page;

    /// <summary>
    /// Any code can read this flag, but only code in this assembly can set it.
    /// </summary>
    public bool RetiringUnwrittenFrame { get; internal set; }

    public readonly FieldParticlePacket[] Packets = new FieldParticlePacket[2];

    public readonly short[] Corners = new short[8];

    public readonly byte[] Texels = new byte[8];
}
