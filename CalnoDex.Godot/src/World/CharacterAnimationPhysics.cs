namespace CalnoDex.World;

/// <summary>
/// Jump physics authored for one character animation: gravity per tick at the rate Hz (null for
/// the presentation rate).
/// </summary>
public readonly record struct CharacterAnimationPhysics(double GravityPerTick, double? Hz = null);
