using Godot;

namespace CalnoDex.World;

/// <summary>
/// A line through a walk triangle in XZ (Origin holds X and Z) splitting it into two sides, each
/// with the movement classes it blocks. Positive is the side the normal points to.
/// </summary>
public readonly record struct SurfaceRegion(Vector2 Origin, Vector2 Normal, int Positive, int Negative);
