namespace CalnoDex.World;

/// <summary>
/// The movement classes for the player and for other actors.
/// </summary>
public readonly record struct MovementClassSet(int Player, int Actor);
