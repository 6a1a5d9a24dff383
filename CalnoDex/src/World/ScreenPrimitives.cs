/*
 * Declares immutable records that describe screen drawing items (textured quads, coloured
 * polygons, grid distortion settings and model bounds) using System.Numerics vectors; they carry
 * data only, with no behaviour.
 */
using System.Numerics;

namespace CalnoDex.World;

public readonly record struct PortableScreenQuad(
    string TextureName,
    Vector2 Position,
    Vector2 Size,
    Vector4? UvRect = null,
    Vector4? Tint = null,
    string Blend = "mix",
    float RotationRadians = 0f,
    bool FlipH = false,
    bool FlipV = false,
    bool Smooth = false);

/// <summary>
/// As a record class holding arrays, two polygons compare equal only when they share the same array
/// instances, because record equality compares array fields by reference rather than by contents.
/// </summary>
public sealed record PortableScreenPolygon(
    Vector2[] Points,
    Vector4[] Colours,
    Vector2[]? Uvs = null,
    string? TextureName = null,
    string Blend = "mix",
    int Order = 0,
    float Depth = 1f);

public readonly record struct PortableScreenDistortion(
    int GridX,
    int GridY,
    Vector2 Amplitude,
    Vector2 Frequency,
    Vector2 Speed,
    int Ticks);

public readonly record struct PortableModelScreenBound(
    Vector3 Centre,
    float HalfSize,
    Vector2 Margin,
    float NearestDepth = 0f);
