namespace CalnoDex.World;

/// <summary>Whether an actor's projected position falls inside the queried screen rectangle.</summary>
public readonly record struct ActorVisibility(bool Visible);
