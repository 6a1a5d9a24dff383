using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.World;

/// <summary>
/// Request for the native dialogue-box overlay.
/// </summary>
public readonly record struct PortableDialogueBox(
    string Text,
    Vector2? Position = null,
    Vector2? Size = null,
    int HighlightLine = -1,
    Vector2? Marker = null,
    bool ShowPortrait = true,
    bool Wrap = true,
    Rgba32? Fill = null,
    Rgba32? Edge = null,
    bool DisplayBlend = false,
    Rgba32? Lines = null,
    Vector2? TextPadding = null,
    // 0 = caller default.
    int FontSize = 0,
    // 0 = derive from FontSize.
    float LineHeight = 0f,
    bool MarkerAfterText = false,
    Rgba32? MarkerTint = null,
    Vector2? MarkerSize = null);
