namespace Godot;

public partial class BoneAttachment3D : Node3D
{
    public BoneAttachment3D() { }
    public string BoneName { get; set; }
}
