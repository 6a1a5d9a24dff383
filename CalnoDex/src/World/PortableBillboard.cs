using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// A viewer-facing textured card anchored in world space.
/// </summary>
/// <param name="TextureName">Texture image name.</param>
/// <param name="Blend">Blend mode name.</param>
/// <param name="WorldPosition">Anchor in world space.</param>
/// <param name="PixelSize">Card size.</param>
/// <param name="Scale">Per-axis scale multiplier.</param>
/// <param name="TurnDegrees">Roll around the viewer axis, in degrees.</param>
/// <param name="Colour">RGBA tint.</param>
public readonly record struct PortableBillboard(
    string TextureName,
    string Blend,
    Vector3 WorldPosition,
    float PixelSize,
    Vector3 Scale,
    float TurnDegrees,
    Vector4 Colour);
