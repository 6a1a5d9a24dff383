namespace Godot;

public partial struct Transform3D
{
    public Transform3D(Basis @basis, Vector3 @origin) { }
    public Transform3D AffineInverse() => default!;
    public Basis Basis;
    public static Transform3D Identity { get; private set; } = default!;
    public Transform3D InterpolateWith(Transform3D @transform, float @weight) => default!;
    public bool IsFinite() => default!;
    public static Transform3D operator *(Transform3D @left, Transform3D @right) => default!;
    public static Vector3 operator *(Transform3D @transform, Vector3 @vector) => default!;
    public static Vector3 operator *(Vector3 @vector, Transform3D @transform) => default!;
    public static Aabb operator *(Transform3D @transform, Aabb @aabb) => default!;
    public static Aabb operator *(Aabb @aabb, Transform3D @transform) => default!;
    public static Plane operator *(Transform3D @transform, Plane @plane) => default!;
    public static Plane operator *(Plane @plane, Transform3D @transform) => default!;
    public static Vector3[] operator *(Transform3D @transform, Vector3[] @array) => default!;
    public static Vector3[] operator *(Vector3[] @array, Transform3D @transform) => default!;
    public Vector3 Origin;
    public static bool operator ==(Transform3D @left, Transform3D @right) => default!;
    public static bool operator !=(Transform3D @left, Transform3D @right) => default!;
}
