namespace Bramezo.Battling;

/// <summary>One printed menu character: its code, its top-left corner, its colour and its
/// width scale (256 is full width).</summary>
public readonly record struct BattlingMenuGlyph(char Code, short X, short Y, byte Red, byte Green, byte Blue, int Scale);
