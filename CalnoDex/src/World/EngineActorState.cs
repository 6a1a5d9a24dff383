using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// Collision bounds for an engine-owned actor.
/// </summary>
public sealed record ActorBoundsState
{
    public ActorBoundsShape Shape;
    public float Width = 0.25f;
    public float Depth = 0.25f;
    public float Height = 1.5f;
    public float? Radius;
}

/// <summary>Last steering probe result supplied by field actor movement.</summary>
public sealed class ActorSteeringState
{
    public int Calls;
    public bool Walking;
    /// <summary>
    /// Starts at -1 rather than the int default of 0, so an untouched state is distinguishable from
    /// 0.
    /// </summary>
    public int Triangle = -1;
}
