namespace Bramezo.Disc;

/// <summary>One text token: its kind, offset in the string, and timing and number attributes.</summary>
public sealed record TextToken(TextTokenKind Kind, int Offset, int Ticks = 0, int Value = 0, int Sub = 0,
    int ConfirmedTicks = 0, int NumberMode = 0, bool Signed = false);
