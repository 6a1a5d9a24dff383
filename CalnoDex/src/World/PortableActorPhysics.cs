using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// Game-neutral per-actor collision and physics collection mirror.
/// </summary>
public readonly record struct PortableActorPhysics(
    bool? Ground = null,
    bool? Elevation = null,
    bool? Walkmesh = null,
    bool? Collision = null,
    int? MovementClass = null,
    float? Restitution = null);
