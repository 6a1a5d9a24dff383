// The engine's stand-in (see stubs/README.md): a 4D vector of ints, a value Variant can hold.
using System.Globalization;

namespace Godot;

public partial struct Vector4I : IEquatable<Vector4I>
{
    public int X;
    public int Y;
    public int Z;
    public int W;

    public Vector4I(int x, int y, int z, int w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static bool operator ==(Vector4I left, Vector4I right) => left.Equals(right);
    public static bool operator !=(Vector4I left, Vector4I right) => !left.Equals(right);

    public readonly bool Equals(Vector4I other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Vector4I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, " +
        $"{Z.ToString(CultureInfo.InvariantCulture)}, {W.ToString(CultureInfo.InvariantCulture)})";
}
