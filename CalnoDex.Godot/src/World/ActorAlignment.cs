namespace CalnoDex.World;

/// <summary>Whether an actor's heading points at the queried position, within the tolerance.</summary>
public readonly record struct ActorAlignment(bool Aligned);
