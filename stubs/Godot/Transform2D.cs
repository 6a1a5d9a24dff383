// The engine's stand-in (see stubs/README.md): an affine 2D transform.
namespace Godot;

// Columns X and Y are the axes: Transform2D * v = X * v.X + Y * v.Y + Origin.
public partial struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
    {
        X = xAxis;
        Y = yAxis;
        Origin = originPos;
    }

    public static Transform2D Identity => new(new Vector2(1f, 0f), new Vector2(0f, 1f), Vector2.Zero);

    public readonly Transform2D AffineInverse()
    {
        // A zero determinant gives infinite or NaN components here, whereas Godot's C#
        // AffineInverse throws an InvalidOperationException.
        float inverseDeterminant = 1f / (X.X * Y.Y - X.Y * Y.X);
        var x = new Vector2(Y.Y, -X.Y) * inverseDeterminant;
        var y = new Vector2(-Y.X, X.X) * inverseDeterminant;
        return new Transform2D(x, y, -(x * Origin.X + y * Origin.Y));
    }

    public static Transform2D operator *(Transform2D left, Transform2D right) => new(
        left.X * right.X.X + left.Y * right.X.Y,
        left.X * right.Y.X + left.Y * right.Y.Y,
        left * right.Origin);

    public static Vector2 operator *(Transform2D transform, Vector2 vector) =>
        transform.X * vector.X + transform.Y * vector.Y + transform.Origin;

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);

    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);

    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
