namespace CalnoDex.World;

/// <summary>
/// Start a sway on <paramref name="Actor"/> with the given <paramref name="Period"/>.
/// </summary>
public sealed record ActorSway(string Actor, int Period) : ActorCommand(Actor)
{
    public override ActorSway Copy() => this with { };
}
