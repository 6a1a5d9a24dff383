namespace Godot;

public partial class Node3D : Node
{
    public Node3D() { }
    public Basis Basis { get; set; }
    public Node3D GetParentNode3D() => default!;
    public Basis GlobalBasis { get; set; }
    public Vector3 GlobalPosition { get; set; }
    public Transform3D GlobalTransform { get; set; }
    public bool IsVisibleInTree() => default!;
    public void LookAt(Vector3 @target, Vector3? @up = null, bool @useModelFront = false) { }
    public void LookAtFromPosition(Vector3 @position, Vector3 @target, Vector3? @up) { }
    public void LookAtFromPosition(Vector3 @position, Vector3 @target, Vector3? @up = null, bool @useModelFront = false) { }
    public Vector3 Position { get; set; }
    public Quaternion Quaternion { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 RotationDegrees { get; set; }
    public EulerOrder RotationOrder { get; set; }
    public Vector3 Scale { get; set; }
    public Vector3 ToGlobal(Vector3 @localPoint) => default!;
    public Vector3 ToLocal(Vector3 @globalPoint) => default!;
    public bool TopLevel { get; set; }
    public Transform3D Transform { get; set; }
    public bool Visible { get; set; }
}
