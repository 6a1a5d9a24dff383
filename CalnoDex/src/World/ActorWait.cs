namespace CalnoDex.World;

/// <summary>Hold the board until <paramref name="Actor"/> reaches <paramref name="Activity"/>.</summary>
public sealed record ActorWait(string Actor, ActorActivity Activity) : ActorCommand(Actor)
{
    public override ActorWait Copy() => this with { };
}
