namespace CalnoDex.World;

/// <summary>
/// An actor's heading in radians and the same heading folded to one of eight 45° directions
/// (0 to 7).
/// </summary>
public readonly record struct ActorFacing(float Radians, int Direction);
