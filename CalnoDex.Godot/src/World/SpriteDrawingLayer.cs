using Godot;

namespace CalnoDex.World;

/// <summary>
/// An extra pass over a character drawing: its picture, whether it takes the second tint, the
/// point its depth is measured at and the bias added to that depth.
/// </summary>
public sealed record SpriteDrawingLayer(Texture2D Picture, bool SecondaryTint, Vector3 DepthAnchor, float DepthBias);
