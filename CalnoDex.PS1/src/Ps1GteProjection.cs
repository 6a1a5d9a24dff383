/*
 * Projects camera-space points to clamped screen coordinates, recovers a matching camera-space
 * point, and tests projected triangles against GPU size limits.
 */
using System.Numerics;

namespace CalnoDex.PS1;

/// <summary>GTE-style projection with screen clamping, and the GPU's polygon size limits.</summary>
public static class Ps1GteProjection
{
    public static (Vector2 Screen, Vector3 Local) Project(Vector3 local, float projection, float least, float nearest)
    {
        // Projection 256 and point (1, -1, -4) give screen (72, 64), X widened by 9/8.
        float distance = -local.Z;
        float clamped = MathF.Max(distance, least);
        Vector2 source = new(Math.Clamp(projection * local.X * 9f / 8f / clamped, -1184f, 863f), Math.Clamp(projection * -local.Y / clamped, -1136f, 911f));
        float nearestDistance = MathF.Max(distance, nearest);
        // Inverts the projection at depth no less than nearest; for nearest up to 4 the example
        // returns (1, -1, -4).
        Vector3 back = new(source.X * 8f / 9f / projection * nearestDistance, -source.Y / projection * nearestDistance, -nearestDistance);
        return (source, back);
    }

    public static bool GpuDrops(Vector2 a, Vector2 b, Vector2 c)
        => MathF.Max(a.X, MathF.Max(b.X, c.X)) - MathF.Min(a.X, MathF.Min(b.X, c.X)) > 1023
        || MathF.Max(a.Y, MathF.Max(b.Y, c.Y)) - MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) > 511;
}
