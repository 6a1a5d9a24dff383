namespace Bramezo.Field;

/// <summary>
/// The screen layer a screen opcode changed, as <see cref="IFieldHost.ScreenChanged"/> takes it:
/// the fades (set, faded in or out) drive layer 0, and a coloured screen set by fe f1 is layer 1.
/// </summary>
public static class FieldScreenState
{
    /// <summary>Layer 0, the fade layer that a fade-in or fade-out resets.</summary>
    public const int Reset = 0;

    /// <summary>Layer 1, the colour layer that fe f1 sets.</summary>
    public const int Set = 1;
}
