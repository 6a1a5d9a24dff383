using Godot;

namespace CalnoDex.World;

/// <summary>One remembered step of the player's trail: where it stood and the heading it had.</summary>
public readonly record struct ActorTrailPoint(Vector3 Position, float Heading);
