namespace CalnoDex.World;

/// <summary>
/// An actor playing a named transform track: the track, the ticks elapsed, the rate it plays at,
/// and the actor whose heading prefixes its rotation (empty for none). The state is preallocated
/// per actor and reused.
/// </summary>
public sealed class ActorTransformPlayback
{
    public string Track = "";
    public double Elapsed;
    public float Rate = 1f;
    public string HeadingActor = "";
}
