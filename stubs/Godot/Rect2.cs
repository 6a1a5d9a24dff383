// The engine's stand-in (see stubs/README.md): an axis-aligned rectangle of floats.
namespace Godot;

// Position is the top-left corner and Size the extent.
public partial struct Rect2 : IEquatable<Rect2>
{
    public Rect2(Vector2 position, Vector2 size)
    {
        Position = position;
        Size = size;
    }

    public Rect2(float x, float y, float width, float height)
        : this(new Vector2(x, y), new Vector2(width, height))
    {
    }

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    // The corner opposite Position; setting it changes Size.
    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    // True when b lies wholly inside this rectangle (edges may touch).
    public readonly bool Encloses(Rect2 b) =>
        b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;

    // Points on the right and bottom edges are outside.
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);

    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
