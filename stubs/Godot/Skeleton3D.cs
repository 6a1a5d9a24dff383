// The engine's stand-in (see stubs/README.md): bones with names, parents, rests and poses; a
// bone's global pose is its parents' poses composed with its own. Bone attachments among its
// children take their bone's pose once per frame after the pose changed.
using System.Collections.Immutable;

namespace Godot;

public partial class Skeleton3D : Node3D
{
    private sealed record Bone(string Name, int Parent, Transform3D Rest, Vector3 Position, Basis Rotation, Vector3 Scale)
    {
        public Transform3D Pose => new(Rotation * Basis.FromScale(Scale), Position);
    }

    // Replaced, never changed in place, so a copied skeleton poses apart from its source.
    private ImmutableList<Bone> _bones = ImmutableList<Bone>.Empty;
    private bool _posed;

    public Skeleton3D() { }

    public int AddBone(string @name)
    {
        _bones = _bones.Add(new Bone(@name ?? "", -1, Transform3D.Identity, Vector3.Zero, Basis.Identity, Vector3.One));
        return _bones.Count - 1;
    }

    // Binds each bone to the inverse of its global rest.
    public Skin CreateSkinFromRestTransforms()
    {
        var skin = new Skin();
        for (int bone = 0; bone < _bones.Count; bone++) skin.AddBind(bone, GlobalRest(bone).AffineInverse());
        return skin;
    }

    public int FindBone(string @name) => _bones.FindIndex(bone => bone.Name == @name);

    public int GetBoneCount() => _bones.Count;

    public Transform3D GetBoneGlobalPose(int @boneIdx)
    {
        if (!Has(@boneIdx)) return Transform3D.Identity;
        Bone bone = _bones[@boneIdx];
        return bone.Parent >= 0 ? GetBoneGlobalPose(bone.Parent) * bone.Pose : bone.Pose;
    }

    public string GetBoneName(int @boneIdx) => Has(@boneIdx) ? _bones[@boneIdx].Name : "";

    public int GetBoneParent(int @boneIdx) => Has(@boneIdx) ? _bones[@boneIdx].Parent : -1;

    // Back to the rest transform.
    public void ResetBonePose(int @boneIdx)
    {
        if (Has(@boneIdx)) SetBonePose(@boneIdx, _bones[@boneIdx].Rest);
    }

    // A bone can only hang under an earlier bone, which keeps the hierarchy free of cycles.
    public void SetBoneParent(int @boneIdx, int @parentIdx)
    {
        if (@parentIdx < @boneIdx) Change(@boneIdx, bone => bone with { Parent = Math.Max(-1, @parentIdx) });
    }

    public void SetBonePose(int @boneIdx, Transform3D @pose) => Pose(@boneIdx, bone =>
        bone with { Position = @pose.Origin, Rotation = @pose.Basis.Orthonormalized(), Scale = @pose.Basis.Scale });

    public void SetBonePosePosition(int @boneIdx, Vector3 @position) => Pose(@boneIdx, bone => bone with { Position = @position });

    public void SetBonePoseRotation(int @boneIdx, Quaternion @rotation) => Pose(@boneIdx, bone => bone with { Rotation = new Basis(@rotation) });

    public void SetBonePoseScale(int @boneIdx, Vector3 @scale) => Pose(@boneIdx, bone => bone with { Scale = @scale });

    public void SetBoneRest(int @boneIdx, Transform3D @rest) => Change(@boneIdx, bone => bone with { Rest = @rest });

    public override void _Process(double @delta)
    {
        if (!_posed) return;
        _posed = false;
        foreach (Node child in GetChildren())
            if (child is BoneAttachment3D attachment) Place(attachment);
    }

    internal void Place(BoneAttachment3D attachment)
    {
        int bone = FindBone(attachment.BoneName);
        if (bone >= 0) attachment.Transform = GetBoneGlobalPose(bone);
    }

    private bool Has(int bone) => bone >= 0 && bone < _bones.Count;

    private void Change(int bone, Func<Bone, Bone> change)
    {
        if (Has(bone)) _bones = _bones.SetItem(bone, change(_bones[bone]));
    }

    private void Pose(int bone, Func<Bone, Bone> change)
    {
        Change(bone, change);
        _posed = true;
    }

    private Transform3D GlobalRest(int bone) =>
        _bones[bone].Parent >= 0 ? GlobalRest(_bones[bone].Parent) * _bones[bone].Rest : _bones[bone].Rest;
}
