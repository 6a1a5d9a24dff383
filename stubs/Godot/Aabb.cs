// The engine's stand-in (see stubs/README.md): an axis-aligned 3D box.
namespace Godot;

// Position is the lowest corner and Size the extent.
public partial struct Aabb : IEquatable<Aabb>
{
    public Aabb(Vector3 position, Vector3 size)
    {
        Position = position;
        Size = size;
    }

    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }

    // The corner opposite Position; setting it changes Size.
    public Vector3 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    // The box grown just enough to hold point.
    public readonly Aabb Expand(Vector3 point)
    {
        Vector3 begin = Position.Min(point), end = End.Max(point);
        return new Aabb(begin, end - begin);
    }

    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    // The corner farthest along dir.
    public readonly Vector3 GetSupport(Vector3 dir)
    {
        Vector3 begin = Position, end = End;
        return new Vector3(dir.X > 0f ? end.X : begin.X, dir.Y > 0f ? end.Y : begin.Y, dir.Z > 0f ? end.Z : begin.Z);
    }

    // Every face moved outward by the given amount.
    public readonly Aabb Grow(float by) => new(Position - Vector3.One * by, Size + Vector3.One * 2f * by);

    // Points on every face count as inside.
    public readonly bool HasPoint(Vector3 point)
    {
        Vector3 end = End;
        return point.X >= Position.X && point.Y >= Position.Y && point.Z >= Position.Z
            && point.X <= end.X && point.Y <= end.Y && point.Z <= end.Z;
    }

    // The smallest box holding both.
    public readonly Aabb Merge(Aabb with)
    {
        Vector3 begin = Position.Min(with.Position), end = End.Max(with.End);
        return new Aabb(begin, end - begin);
    }

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);

    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Aabb other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);

    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
