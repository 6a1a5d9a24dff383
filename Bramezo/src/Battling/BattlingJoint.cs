namespace Bramezo.Battling;

/// <summary>A two-joint chain entry (<c>0x38</c> bytes).</summary>
public struct BattlingJoint
{
    /// <summary>
    /// Bone is a byte, so it can address at most 256 bones.
    /// </summary>
    public byte Bone;
    public short Vertex;
    public short X, Y, Z;
}
