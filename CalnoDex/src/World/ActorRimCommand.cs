using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// Make <paramref name="Actor"/> projected rather than flat: a directional light wrapping its edge.
/// </summary>
public sealed record ActorRimCommand(
    string Actor,
    Vector3 Offset,
    float Push = 1.0f,
    Vector4? Tint = null) : ActorCommand(Actor)
{
    public override ActorRimCommand Copy() => this with { };
}
