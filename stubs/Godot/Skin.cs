// The engine's stand-in (see stubs/README.md): the bind list of a skinned mesh (bone index, bind
// pose, optional bone name).
namespace Godot;

public partial class Skin : Resource
{
    private readonly List<(int Bone, Transform3D Pose)> _binds = [];

    public Skin() { }

    public void AddBind(int @bone, Transform3D @pose) => _binds.Add((@bone, @pose));

    public int GetBindBone(int @bindIndex) => Has(@bindIndex) ? _binds[@bindIndex].Bone : -1;

    public int GetBindCount() => _binds.Count;

    // Binds here are made by index, so they carry no name.
    public StringName GetBindName(int @bindIndex) => new("");

    public Transform3D GetBindPose(int @bindIndex) => Has(@bindIndex) ? _binds[@bindIndex].Pose : Transform3D.Identity;

    private bool Has(int bind) => bind >= 0 && bind < _binds.Count;
}
