// The engine's stand-in (see stubs/README.md): a 3x3 matrix, the linear part of a 3D transform.
namespace Godot;

// The columns X, Y and Z are the transformed axes, so Basis * v = X * v.X + Y * v.Y + Z * v.Z.
public partial struct Basis : IEquatable<Basis>
{
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        X = column0;
        Y = column1;
        Z = column2;
    }

    // The rotation by angle radians about axis (a unit vector): counter-clockwise seen from the axis's
    // tip.
    public Basis(Vector3 axis, float angle)
    {
        float cos = MathF.Cos(angle), sin = MathF.Sin(angle), t = 1f - cos;
        float x = axis.X, y = axis.Y, z = axis.Z;
        X = new Vector3(cos + t * x * x, t * x * y + sin * z, t * x * z - sin * y);
        Y = new Vector3(t * x * y - sin * z, cos + t * y * y, t * y * z + sin * x);
        Z = new Vector3(t * x * z + sin * y, t * y * z - sin * x, cos + t * z * z);
    }

    // The rotation the quaternion stands for; a quaternion that is not unit length is taken as its
    // normalised self.
    public Basis(Quaternion quaternion)
    {
        float s = 2f / quaternion.LengthSquared();
        float x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
        X = new Vector3(1f - s * (y * y + z * z), s * (x * y + z * w), s * (x * z - y * w));
        Y = new Vector3(s * (x * y - z * w), 1f - s * (x * x + z * z), s * (y * z + x * w));
        Z = new Vector3(s * (x * z + y * w), s * (y * z - x * w), 1f - s * (x * x + y * y));
    }

    public Vector3 X { get; set; }
    public Vector3 Y { get; set; }
    public Vector3 Z { get; set; }

    public static Basis Identity => new(new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));

    // The length of each column, negated when the basis mirrors (negative determinant).
    public readonly Vector3 Scale
    {
        get
        {
            var scale = new Vector3(X.Length(), Y.Length(), Z.Length());
            return Determinant() < 0f ? -scale : scale;
        }
    }

    private readonly float Determinant() => X.Dot(Y.Cross(Z));

    public static Basis FromScale(Vector3 scale) =>
        new(new Vector3(scale.X, 0f, 0f), new Vector3(0f, scale.Y, 0f), new Vector3(0f, 0f, scale.Z));

    // The order names the product left to right: Yxz builds RotY(y) * RotX(x) * RotZ(z), so the Z
    // turn applies first and the Y turn last. The result's X, Y and Z are the angles about those
    // axes, whatever the order.
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        var (a, b, c) = Axes(order);
        return AxisRotation(a, euler[a]) * AxisRotation(b, euler[b]) * AxisRotation(c, euler[c]);
    }

    // The angles that FromEuler with the same order turns back into this (rotation) basis. The
    // middle angle lies in [-Pi/2, Pi/2]; at its ends (gimbal lock) the last angle is 0.
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        var (a, b, c) = Axes(order);
        // +1 for the cyclic orders (Xyz, Yzx, Zxy), -1 for the others.
        float parity = (b - a + 3) % 3 == 1 ? 1f : -1f;
        float middleSine = Mathf.Clamp(parity * this[c][a], -1f, 1f);
        var euler = new Vector3();
        euler[b] = MathF.Asin(middleSine);
        if (MathF.Abs(middleSine) < 1f - Mathf.Epsilon)
        {
            euler[a] = MathF.Atan2(-parity * this[c][b], this[c][c]);
            euler[c] = MathF.Atan2(-parity * this[b][a], this[a][a]);
        }
        else
        {
            euler[a] = MathF.Atan2(parity * this[b][c], this[b][b]);
            euler[c] = 0f;
        }
        return euler;
    }

    // The rotation part as a quaternion: scale is removed first, and a mirrored basis is flipped.
    public readonly Quaternion GetRotationQuaternion()
    {
        Basis rotation = Orthonormalized();
        if (rotation.Determinant() < 0f)
            rotation = rotation.Scaled(-Vector3.One);
        return new Quaternion(rotation);
    }

    public readonly Basis Inverse()
    {
        float determinant = Determinant();
        Vector3 row0 = Y.Cross(Z) / determinant, row1 = Z.Cross(X) / determinant, row2 = X.Cross(Y) / determinant;
        return new Basis(
            new Vector3(row0.X, row1.X, row2.X),
            new Vector3(row0.Y, row1.Y, row2.Y),
            new Vector3(row0.Z, row1.Z, row2.Z));
    }

    public readonly bool IsEqualApprox(Basis other) =>
        X.IsEqualApprox(other.X) && Y.IsEqualApprox(other.Y) && Z.IsEqualApprox(other.Z);

    // A rotation whose -Z axis points along target and whose Y axis leans toward up.
    public static Basis LookingAt(Vector3 target, Vector3 up)
    {
        Vector3 back = -target.Normalized();
        Vector3 right = up.Cross(back).Normalized();
        return new Basis(right, back.Cross(right), back);
    }

    // Gram-Schmidt on the columns in X, Y, Z order.
    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    // Scaled in the parent's space: FromScale(scale) * this, each row multiplied by its component.
    public readonly Basis Scaled(Vector3 scale) => new(X * scale, Y * scale, Z * scale);

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);

    public static Vector3 operator *(Basis basis, Vector3 vector) =>
        basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public readonly bool Equals(Basis other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Basis other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";

    // Column by index.
    private readonly Vector3 this[int column] => column switch { 0 => X, 1 => Y, _ => Z };

    private static Basis AxisRotation(int axis, float angle) => axis switch
    {
        0 => new Basis(Vector3.Right, angle),
        1 => new Basis(Vector3.Up, angle),
        _ => new Basis(Vector3.Back, angle),
    };

    // The axes (0 = X, 1 = Y, 2 = Z) that the order names, left to right.
    private static (int, int, int) Axes(EulerOrder order) => (long)order switch
    {
        0 => (0, 1, 2),
        1 => (0, 2, 1),
        2 => (1, 0, 2),
        3 => (1, 2, 0),
        4 => (2, 0, 1),
        5 => (2, 1, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(order)),
    };
}
