using Godot;

namespace CalnoDex.World;

/// <summary>
/// Where a point met a walk surface: whether it did, the point on the surface and the triangle
/// that accepted it.
/// </summary>
public readonly record struct SurfaceHit(bool Ok, Vector3 Position, int Triangle)
{
    /// <summary>No triangle accepted the point.</summary>
    public static SurfaceHit Missing => new(false, Vector3.Zero, -1);
}
