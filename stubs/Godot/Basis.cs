namespace Godot;

public partial struct Basis
{
    public Basis(Quaternion @quaternion) { }
    public Basis(Vector3 @axis, float @angle) { }
    public Basis(Vector3 @column0, Vector3 @column1, Vector3 @column2) { }
    public static Basis FromEuler(Vector3 @euler, EulerOrder @order = (EulerOrder)(2)) => default!;
    public static Basis FromScale(Vector3 @scale) => default!;
    public Vector3 GetEuler(EulerOrder @order = (EulerOrder)(2)) => default!;
    public static Basis Identity { get; private set; } = default!;
    public Basis Inverse() => default!;
    public bool IsEqualApprox(Basis @other) => default!;
    public static Basis LookingAt(Vector3 @target, Vector3? @up = null, bool @useModelFront = false) => default!;
    public static Basis LookingAt(Vector3 @target, Vector3 @up) => default!;
    public static Basis operator *(Basis @left, Basis @right) => default!;
    public static Vector3 operator *(Basis @basis, Vector3 @vector) => default!;
    public static Vector3 operator *(Vector3 @vector, Basis @basis) => default!;
    public Basis Orthonormalized() => default!;
    public Vector3 Scale { get; private set; }
    public Basis Scaled(Vector3 @scale) => default!;
    public Vector3 X { get; set; }
    public Vector3 Y { get; set; }
    public Vector3 Z { get; set; }
    public static bool operator ==(Basis @left, Basis @right) => default!;
    public static bool operator !=(Basis @left, Basis @right) => default!;
}
