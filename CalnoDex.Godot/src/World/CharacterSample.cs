namespace CalnoDex.World;

/// <summary>
/// One frame of a character animation: the drawing shown, its flips, whether its layers are
/// always drawn, and a drawing scale that stays in effect from this frame on.
/// </summary>
public sealed record CharacterSample(
    CharacterDrawing Drawing,
    bool FlipX = false,
    bool FlipY = false,
    bool Layered = false,
    float? Scale = null);
