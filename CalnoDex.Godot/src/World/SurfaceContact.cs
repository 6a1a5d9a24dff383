namespace CalnoDex.World;

/// <summary>
/// Whether an actor surface lies under a point, and its height there. Height is 0 when nothing
/// was hit.
/// </summary>
public readonly record struct SurfaceContact(bool Intersects, float Height);
