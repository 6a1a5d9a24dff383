using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// One "instant animation" overlay command: a small one-shot overlay effect.
/// </summary>
public abstract record OverlayCommand;

/// <summary>
/// Draws one <see cref="OverlayPin"/> variant.
/// </summary>
public sealed record OverlayPinCommand(OverlayPin Pin) : OverlayCommand;

/// <summary>
/// Draws a filled rectangle with the given colour and blend mode.
/// </summary>
public sealed record OverlayRectCommand(
    float X, float Y, float Width, float Height, Rgba32 Colour, OverlayBlend Blend = OverlayBlend.Normal)
    : OverlayCommand;
