using System.Numerics;

namespace CalnoDex.World;

/// <summary>Game-neutral actor sprite presentation overrides.</summary>
public sealed record PortableSpriteStyle(
    Vector4? Tint = null,
    Vector4? SecondTint = null,
    string? Blend = null,
    bool? Visible = null,
    float? Scale = null,
    float? Angle = null,
    float? AngleX = null,
    float? AngleY = null,
    Vector2? Pivot = null,
    bool? TransformMirror = null,
    bool? TintBypass = null,
    bool? WorldSpace = null,
    bool? ScaleBeforeRotation = null,
    int? RepeatX = null,
    int? RenderPriority = null,
    bool? DrawLayers = null,
    bool FacingFromHeading = false,
    string? FacingFromActor = null,
    string? DepthFromActor = null,
    string? MotionLineToActor = null);
