// The engine's stand-in (see stubs/README.md): a node placed on a bone of its parent skeleton; it
// takes the bone's pose on entering the tree and whenever the skeleton updates its attachments.
namespace Godot;

public partial class BoneAttachment3D : Node3D
{
    public BoneAttachment3D() { }

    public string BoneName { get; set; } = "";

    public override void _EnterTree() => (GetParent() as Skeleton3D)?.Place(this);
}
