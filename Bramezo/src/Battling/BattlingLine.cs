namespace Bramezo.Battling;

/// <summary>One segment the presentation kernel draws.</summary>
public readonly record struct BattlingLine(
    BattlingVector From,
    BattlingVector To,
    byte Red,
    byte Green,
    byte Blue);
