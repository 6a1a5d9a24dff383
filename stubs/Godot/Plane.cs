namespace Godot;

public partial struct Plane
{
    public static Plane operator -(Plane @plane) => default!;
    public static bool operator ==(Plane @left, Plane @right) => default!;
    public static bool operator !=(Plane @left, Plane @right) => default!;
}
