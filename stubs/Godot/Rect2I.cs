// The engine's stand-in (see stubs/README.md): an axis-aligned rectangle of ints.
namespace Godot;

// Position is the top-left corner and Size the extent.
public partial struct Rect2I : IEquatable<Rect2I>
{
    public Rect2I(int x, int y, int width, int height)
    {
        Position = new Vector2I(x, y);
        Size = new Vector2I(width, height);
    }

    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);

    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);

    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
