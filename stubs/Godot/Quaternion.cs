namespace Godot;

public partial struct Quaternion
{
    public Quaternion(Vector3 @axis, float @angle) { }
    public Quaternion(Vector3 @arcFrom, Vector3 @arcTo) { }
    public Quaternion(float @x, float @y, float @z, float @w) { }
    public static Quaternion Identity { get; private set; } = default!;
    public bool IsFinite() => default!;
    public bool IsNormalized() => default!;
    public float LengthSquared() => default!;
    public Quaternion Normalized() => default!;
    public static Quaternion operator *(Quaternion @left, Quaternion @right) => default!;
    public static Vector3 operator *(Quaternion @quaternion, Vector3 @vector) => default!;
    public static Vector3 operator *(Vector3 @vector, Quaternion @quaternion) => default!;
    public static Quaternion operator *(Quaternion @left, float @right) => default!;
    public static Quaternion operator *(float @left, Quaternion @right) => default!;
    public static Quaternion operator +(Quaternion @left, Quaternion @right) => default!;
    public static Quaternion operator -(Quaternion @left, Quaternion @right) => default!;
    public static Quaternion operator -(Quaternion @quat) => default!;
    public static Quaternion operator /(Quaternion @left, float @right) => default!;
    public static bool operator ==(Quaternion @left, Quaternion @right) => default!;
    public static bool operator !=(Quaternion @left, Quaternion @right) => default!;
}
