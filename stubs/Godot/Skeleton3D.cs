namespace Godot;

public partial class Skeleton3D : Node3D
{
    public Skeleton3D() { }
    public int AddBone(string @name) => default!;
    public Skin CreateSkinFromRestTransforms() => default!;
    public int FindBone(string @name) => default!;
    public int GetBoneCount() => default!;
    public Transform3D GetBoneGlobalPose(int @boneIdx) => default!;
    public string GetBoneName(int @boneIdx) => default!;
    public int GetBoneParent(int @boneIdx) => default!;
    public void ResetBonePose(int @boneIdx) { }
    public void SetBoneParent(int @boneIdx, int @parentIdx) { }
    public void SetBonePose(int @boneIdx, Transform3D @pose) { }
    public void SetBonePosePosition(int @boneIdx, Vector3 @position) { }
    public void SetBonePoseRotation(int @boneIdx, Quaternion @rotation) { }
    public void SetBonePoseScale(int @boneIdx, Vector3 @scale) { }
    public void SetBoneRest(int @boneIdx, Transform3D @rest) { }
}
