// The engine's stand-in (see stubs/README.md): a 3D vector of ints, a value Variant can hold.
using System.Globalization;

namespace Godot;

public partial struct Vector3I : IEquatable<Vector3I>
{
    public int X;
    public int Y;
    public int Z;

    public Vector3I(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static bool operator ==(Vector3I left, Vector3I right) => left.Equals(right);
    public static bool operator !=(Vector3I left, Vector3I right) => !left.Equals(right);

    public readonly bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)}, " +
        $"{Z.ToString(CultureInfo.InvariantCulture)})";
}
