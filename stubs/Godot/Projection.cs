namespace Godot;

public partial struct Projection
{
    public Projection Inverse() => default!;
    public static Projection operator *(Projection @left, Projection @right) => default!;
    public static Vector4 operator *(Projection @proj, Vector4 @vector) => default!;
    public static Vector4 operator *(Vector4 @vector, Projection @proj) => default!;
    public static Vector3 operator *(Projection @proj, Vector3 @vector) => default!;
    public Vector4 Y;
    public static bool operator ==(Projection @left, Projection @right) => default!;
    public static bool operator !=(Projection @left, Projection @right) => default!;
    public static explicit operator Transform3D(Projection @proj) => default!;
}
