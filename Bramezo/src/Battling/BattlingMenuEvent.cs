namespace Bramezo.Battling;

/// <summary>One menu result for the session's field handlers: the kind and its two
/// operands.</summary>
public readonly record struct BattlingMenuEvent(BattlingMenuEventKind Kind, int A, int B);
