using Godot;

namespace CalnoDex.World;

/// <summary>
/// What an actor turns toward: a point, another actor (by name), or its own motion destination.
/// </summary>
public readonly record struct ActorAim(ActorAimKind Kind, Vector3 Position = default, string Target = "");
