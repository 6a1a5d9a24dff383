namespace CalnoDex.World;

/// <summary>
/// A triangle's conveyor push: speed in units per second along the heading (radians, 0 along
/// +Z), and whether it moves grounded and airborne bodies. A speed of 0 pushes nothing.
/// </summary>
public readonly record struct SurfacePush(float Speed, float Heading, bool Grounded, bool Airborne);
