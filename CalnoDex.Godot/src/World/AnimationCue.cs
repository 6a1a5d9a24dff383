namespace CalnoDex.World;

/// <summary>
/// A timeline cue in a character clip: the tick it fires on and either a character command or,
/// when Command is null, a marker reported by name.
/// </summary>
public readonly record struct AnimationCue(int Tick, string Name, CharacterCue? Command = null);
