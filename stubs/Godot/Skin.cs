namespace Godot;

public partial class Skin : Resource
{
    public Skin() { }
    public void AddBind(int @bone, Transform3D @pose) { }
    public int GetBindBone(int @bindIndex) => default!;
    public int GetBindCount() => default!;
    public StringName GetBindName(int @bindIndex) => default!;
    public Transform3D GetBindPose(int @bindIndex) => default!;
}
