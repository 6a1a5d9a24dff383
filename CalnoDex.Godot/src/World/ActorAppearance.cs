using Godot;

namespace CalnoDex.World;

/// <summary>
/// How an actor is presented, for styles that copy it: the transform mirror, the direction
/// mirror chosen by facing, the drawing scale and the Euler angles (tilt X, tilt Y, angle Z).
/// </summary>
public readonly record struct ActorAppearance(bool Mirrored, bool DirectionMirror, Vector3 Scale, Vector3 Angles);
