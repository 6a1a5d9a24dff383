// The engine's stand-in (see stubs/README.md): a plane (unit normal, distance from the origin) for Variant.
using System.Globalization;

namespace Godot;

public partial struct Plane : IEquatable<Plane>
{
    public Vector3 Normal;
    public float D;

    public Plane(Vector3 normal, float d)
    {
        Normal = normal;
        D = d;
    }

    public static bool operator ==(Plane left, Plane right) => left.Equals(right);
    public static bool operator !=(Plane left, Plane right) => !left.Equals(right);

    public readonly bool Equals(Plane other) => Normal == other.Normal && D == other.D;
    public override readonly bool Equals(object? obj) => obj is Plane other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Normal, D);

    public override readonly string ToString() => $"{Normal}, {D.ToString(CultureInfo.InvariantCulture)}";
}
