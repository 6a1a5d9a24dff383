/*
 * Declares immutable overlay drawing commands as positional records deriving from OverlayCommand,
 * each with geometry, colour and a blend mode defaulting to Normal.
 */
using System.Numerics;

using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// Pairs a source rectangle in the atlas named by AtlasId with a destination rectangle and a
/// Vector4 tint.
/// </summary>
public sealed record OverlaySpriteCommand(
	string AtlasId,
	float SrcX,
	float SrcY,
	float SrcW,
	float SrcH,
	float DestX,
	float DestY,
	float DestW,
	float DestH,
	Vector4 Tint,
	OverlayBlend Blend = OverlayBlend.Normal) : OverlayCommand;

public sealed record OverlayGradientCommand(
	float X,
	float Y,
	float Width,
	float Height,
	Rgba32 From,
	Rgba32 To,
	bool Vertical = false,
	OverlayBlend Blend = OverlayBlend.Normal): OverlayCommand;

/// <summary>
/// Record equality compares array members by reference, so commands holding equal points in
/// separate arrays are unequal.
/// </summary>
public sealed record OverlayPolylineCommand(
	Vector2[] Points,
	Rgba32[] Colours,
	float Width = 1f,
	OverlayBlend Blend = OverlayBlend.Normal): OverlayCommand;

public sealed record OverlayPolygonCommand(
	Vector2[] Points,
	Rgba32 Colour,
	OverlayBlend Blend = OverlayBlend.Normal): OverlayCommand;

public sealed record OverlayQuadCommand(
	string AtlasId,
	Vector2[] Points,
	Vector2[] Uvs,
	Vector4[] Colours,
	OverlayBlend Blend = OverlayBlend.Normal): OverlayCommand;
