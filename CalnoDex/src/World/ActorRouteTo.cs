using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// Drive <paramref name="Actor"/> along <paramref name="Points"/> at <paramref name="Speed"/>.
/// </summary>
public sealed record ActorRouteTo(string Actor, Vector3[] Points, float Speed) : ActorCommand(Actor)
{
    public override ActorRouteTo Copy() => this with { };
}
