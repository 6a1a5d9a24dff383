/*
 * Holds a bone hierarchy and computes each bone's world matrix. The root matrix is built from root
 * angles and per-axis scale. Each bone then composes its own rotation and translation onto its
 * parent's world matrix, or onto the root if it has none.
 */
namespace Bramezo.Battling;

public sealed class BattlingPose
{
    public BattlingMatrix Root;
    public readonly BattlingBone[] Bones;
    public readonly BattlingMatrix[] World;
    public short RootRotationX, RootRotationY, RootRotationZ;
    public short ScaleX = 4096, ScaleY = 4096, ScaleZ = 4096;

    public BattlingPose(ReadOnlySpan<BattlingBone> rest)
    {
        // Each parent must be -1 or an earlier bone, so one forward pass always finds a parent's
        // World entry already computed.
        for (int b = 0; b < rest.Length; b++)
            if (rest[b].Parent < -1 || rest[b].Parent >= b)
                throw new ArgumentException("A Battling bone must follow its parent.", nameof(rest));
        Bones = rest.ToArray();
        World = new BattlingMatrix[rest.Length];
    }

    /// <summary>
    /// Recomputes Root and every World entry from the current angles, scales and bone fields, so
    /// call it after changing any of them.
    /// </summary>
    public void Update()
    {
        var rotation = new BattlingMatrix();
        BattlingMath.RotMatrix(RootRotationX, RootRotationY, RootRotationZ, ref rotation);
        BattlingMath.ScaleColumns(ref rotation, ScaleX, ScaleY, ScaleZ);
        Root = rotation;
        for (int b = 0; b < Bones.Length; b++)
        {
            ref var bone = ref Bones[b];
            BattlingMath.RotMatrix(bone.RotationX, bone.RotationY, bone.RotationZ, ref rotation);
            rotation.Tx = bone.TranslationX;
            rotation.Ty = bone.TranslationY;
            rotation.Tz = bone.TranslationZ;
            if (bone.Parent < 0) BattlingMath.Compose(Root, rotation, out World[b]);
            else BattlingMath.Compose(World[bone.Parent], rotation, out World[b]);
        }
    }
}
