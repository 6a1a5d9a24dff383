namespace CalnoDex.World;

/// <summary>Resolve one animation and start it playing on <paramref name="Actor"/>.</summary>
public sealed record ActorClip(
    string Actor,
    string Clip,
    bool Queue = false,
    bool? Loop = null,
    float BlendSeconds = 0,
    float StartSeconds = 0) : ActorCommand(Actor)
{
    public override ActorClip Copy() => this with { };
}
