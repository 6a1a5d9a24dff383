/*
 * Immutable actor command with optional turn angles and scale, each paired with its own frame
 * count.
 */
using System.Numerics;

namespace CalnoDex.World;

/// <summary>Turn and scale <paramref name="Actor"/>.</summary>
public sealed record ActorReshape(
    string Actor,
    Vector3? Angles = null,
    bool Relative = false,
    float FramesPerTurn = 0,
    Vector3? Scale = null,
    float Frames = 0) : ActorCommand(Actor)
{
    /// <summary>
    /// All fields are values or strings, so the copy shares nothing mutable.
    /// </summary>
    public override ActorReshape Copy() => this with { };
}
