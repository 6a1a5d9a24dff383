// The engine's stand-in (see stubs/README.md): a 3D node: its local transform, kept together with
// the rotation and scale it was built from, and its global transform through its Node3D parents.
using System.Reflection;

namespace Godot;

public partial class Node3D : Node
{
    private Transform3D _local = new(new Basis(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1)), new Vector3(0, 0, 0));
    private Vector3 _rotation;
    private Vector3 _scale = new(1, 1, 1);
    private bool _partsKnown = true;
    private EulerOrder _order = EulerOrder.Yxz;

    public Node3D() { }

    public bool Visible { get; set; } = true;
    public bool TopLevel { get; set; }

    // ----- local ---------------------------------------------------------------------

    public Transform3D Transform
    {
        get => _local;
        set { _local = value; _partsKnown = false; }
    }

    public Vector3 Position
    {
        get => _local.Origin;
        set => _local.Origin = value;
    }

    public Basis Basis
    {
        get => _local.Basis;
        set { _local.Basis = value; _partsKnown = false; }
    }

    /// <summary>Changing the order keeps the orientation; the angles are read again in the new order.</summary>
    public EulerOrder RotationOrder
    {
        get => _order;
        set { KnowParts(); _order = value; _partsKnown = false; }
    }

    public Vector3 Rotation
    {
        get { KnowParts(); return _rotation; }
        set { KnowParts(); _rotation = value; Compose(); }
    }

    public Vector3 RotationDegrees
    {
        get { Vector3 r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale
    {
        get { KnowParts(); return _scale; }
        set { KnowParts(); _scale = value; Compose(); }
    }

    public Quaternion Quaternion
    {
        get { KnowParts(); return QuaternionOf(Basis.FromEuler(_rotation, _order)); }
        set
        {
            KnowParts();
            var rotation = new Basis(value);
            _rotation = rotation.GetEuler(_order);
            _local.Basis = rotation * Basis.FromScale(_scale);
        }
    }

    private void Compose() => _local.Basis = Basis.FromEuler(_rotation, _order) * Basis.FromScale(_scale);

    /// <summary>Reads rotation and scale back from a basis that was set whole.</summary>
    private void KnowParts()
    {
        if (_partsKnown) return;
        _partsKnown = true;
        Basis basis = _local.Basis;
        _scale = basis.Scale;
        var inverse = new Vector3(Inverse(_scale.X), Inverse(_scale.Y), Inverse(_scale.Z));
        _rotation = (basis * Basis.FromScale(inverse)).Orthonormalized().GetEuler(_order);
    }

    private static float Inverse(float value) => value == 0 ? 1 : 1 / value;

    /// <summary>The unit quaternion of a rotation basis (its columns are the axes).</summary>
    private static Quaternion QuaternionOf(Basis b)
    {
        float m00 = b.X.X, m11 = b.Y.Y, m22 = b.Z.Z, trace = m00 + m11 + m22;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1) * 2;
            return new Quaternion((b.Y.Z - b.Z.Y) / s, (b.Z.X - b.X.Z) / s, (b.X.Y - b.Y.X) / s, s / 4);
        }
        if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
            return new Quaternion(s / 4, (b.Y.X + b.X.Y) / s, (b.Z.X + b.X.Z) / s, (b.Y.Z - b.Z.Y) / s);
        }
        if (m11 > m22)
        {
            float s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
            return new Quaternion((b.Y.X + b.X.Y) / s, s / 4, (b.Z.Y + b.Y.Z) / s, (b.Z.X - b.X.Z) / s);
        }
        float t = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
        return new Quaternion((b.Z.X + b.X.Z) / t, (b.Z.Y + b.Y.Z) / t, t / 4, (b.X.Y - b.Y.X) / t);
    }

    // ----- global --------------------------------------------------------------------

    /// <summary>The parent when it is a Node3D (none for a top-level node).</summary>
    public Node3D GetParentNode3D() => TopLevel ? null : GetParent() as Node3D;

    public Transform3D GlobalTransform
    {
        // Works out the global transform even when the node is not in the scene tree, unlike
        // Godot, which reports an error there and returns the identity transform.
        get => GetParentNode3D() is Node3D parent ? parent.GlobalTransform * _local : _local;
        set => Transform = GetParentNode3D() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { Transform3D global = GlobalTransform; global.Origin = value; GlobalTransform = global; }
    }

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { Transform3D global = GlobalTransform; global.Basis = value; GlobalTransform = global; }
    }

    public Vector3 ToGlobal(Vector3 @localPoint) => GlobalTransform * @localPoint;

    public Vector3 ToLocal(Vector3 @globalPoint) => GlobalTransform.AffineInverse() * @globalPoint;

    /// <summary>Turns the node's -Z (or +Z with useModelFront) toward target, keeping its scale.</summary>
    public void LookAt(Vector3 @target, Vector3? @up = null, bool @useModelFront = false)
    {
        // This stub's LookAt checks neither that the node is inside the tree nor that target
        // differs from the node's origin, unlike Godot, which reports an error in either case and
        // leaves the node unturned.
        Vector3 scale = Scale;
        Transform3D global = GlobalTransform;
        Basis facing = Basis.LookingAt(@target - global.Origin, @up ?? Vector3.Up);
        if (@useModelFront) facing = new Basis(-facing.X, facing.Y, -facing.Z);
        GlobalTransform = new Transform3D(facing, global.Origin);
        Scale = scale;
    }

    public void LookAtFromPosition(Vector3 @position, Vector3 @target, Vector3? @up) =>
        LookAtFromPosition(@position, @target, @up, false);

    public void LookAtFromPosition(Vector3 @position, Vector3 @target, Vector3? @up = null, bool @useModelFront = false)
    {
        GlobalPosition = @position;
        LookAt(@target, @up, @useModelFront);
    }

    /// <summary>Visible, and so is every Node3D above it (other nodes on the way count as visible).</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node at = this; at != null; at = at.GetParent())
            if (at is Node3D { Visible: false }) return false;
        return true;
    }

    // ----- duplicates ------------------------------------------------------------------

    private protected override bool CopiesProperty(PropertyInfo property) =>
        base.CopiesProperty(property) && (property.DeclaringType != typeof(Node3D)
            || property.Name is "Visible" or "TopLevel");

    private protected override void CopyStateTo(Node copy)
    {
        var node = (Node3D)copy;
        node._local = _local;
        node._rotation = _rotation;
        node._scale = _scale;
        node._partsKnown = _partsKnown;
        node._order = _order;
    }
}
