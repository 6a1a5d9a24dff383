/*
 * Holds the party trail state: a fixed array of 32 records, each with position, ground, animation,
 * direction, velocity, surface normal and triangle data, plus three index slots, a counter that
 * starts at -1, and two follow flags.
 */
using Bramezo.Battling;

namespace Bramezo.Field;

/// <summary>800c67ac and the four floats at 800c6770-800c677c; 800c67e0 is the slow-move gate.</summary>
public sealed class FieldPartyTrail
{
    public const int Length = 32;
    /// <summary>
    /// Every record is allocated up front, so entries are overwritten in place.
    /// </summary>
    public readonly Record[] Records = Enumerable.Range(0, Length).Select(_ => new Record()).ToArray();
    public readonly int[] Index = new int[3];
    public int Recorded = -1;
    public short FollowersStand;
    public byte KeepUp;

    public sealed class Record
    {
        public uint Flags0, Flags4; public short X, Y, Z; public ushort Ground; public ushort Animation; public ushort Direction;
        public int VelocityX, Lift, VelocityZ, NormalX, NormalY, NormalZ;
        public readonly short[] Triangles = new short[4];
        public int Material; public byte Layer;
    }
}
