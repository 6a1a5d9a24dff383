namespace Godot;

public partial struct Aabb
{
    public Aabb(Vector3 @position, Vector3 @size) { }
    public Vector3 End { get; set; }
    public Aabb Expand(Vector3 @point) => default!;
    public Vector3 GetCenter() => default!;
    public Vector3 GetSupport(Vector3 @dir) => default!;
    public Aabb Grow(float @by) => default!;
    public bool HasPoint(Vector3 @point) => default!;
    public Aabb Merge(Aabb @with) => default!;
    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }
    public static bool operator ==(Aabb @left, Aabb @right) => default!;
    public static bool operator !=(Aabb @left, Aabb @right) => default!;
}
