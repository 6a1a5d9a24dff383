// The engine's stand-in (see stubs/README.md): an affine 3D transform.
namespace Godot;

// Transform3D * v = Basis * v + Origin.
public partial struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin)
    {
        Basis = basis;
        Origin = origin;
    }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inverse = Basis.Inverse();
        return new Transform3D(inverse, inverse * -Origin);
    }

    // Origin, rotation and scale each blended on their own: rotation by slerp, the others lerped.
    public readonly Transform3D InterpolateWith(Transform3D transform, float weight)
    {
        Quaternion rotation = Basis.GetRotationQuaternion().Slerp(transform.Basis.GetRotationQuaternion(), weight);
        Vector3 scale = Basis.Scale.Lerp(transform.Basis.Scale, weight);
        return new Transform3D(
            new Basis(rotation.Normalized()) * Basis.FromScale(scale),
            Origin.Lerp(transform.Origin, weight));
    }

    public readonly bool IsFinite() =>
        Basis.X.IsFinite() && Basis.Y.IsFinite() && Basis.Z.IsFinite() && Origin.IsFinite();

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) =>
        transform.Basis * vector + transform.Origin;

    // The box around the transformed box.
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 min = transform.Origin, max = transform.Origin;
        Vector3 begin = aabb.Position, end = aabb.End;
        Basis basis = transform.Basis;
        for (int column = 0; column < 3; column++)
        {
            Vector3 axis = column == 0 ? basis.X : column == 1 ? basis.Y : basis.Z;
            Vector3 a = axis * begin[column], b = axis * end[column];
            min += a.Min(b);
            max += a.Max(b);
        }
        return new Aabb(min, max - min);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);

    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}
