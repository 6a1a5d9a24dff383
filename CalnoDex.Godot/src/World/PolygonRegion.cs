using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A polygon in the XZ plane (Points hold X and Z), optionally lying on a plane at a fixed
/// height. A movement zone is a polygon without a plane height.
/// </summary>
public sealed class PolygonRegion
{
    public Vector2[] Points = Array.Empty<Vector2>();
    public float? PlaneHeight;
}
