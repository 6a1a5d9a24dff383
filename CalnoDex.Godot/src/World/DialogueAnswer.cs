namespace CalnoDex.World;

/// <summary>
/// How a dialogue wait ended: the choice selected (0 when there was none), whether the wait was
/// cancelled, and whether the dialogue was removed rather than closed.
/// </summary>
public readonly record struct DialogueAnswer(int Choice, bool Cancelled, bool Removed);
