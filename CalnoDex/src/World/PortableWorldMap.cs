namespace CalnoDex.World;

using System.Collections.Generic;
using System.Numerics;

/// <summary>A portable character frame: a cell of a source image that a clip plays.</summary>
public sealed record PortableCharacterFrame(
    string Id,
    string ImageName,
    Vector2 Origin,
    Vector2 Size,
    Vector2? Pivot = null,
    bool FlipH = false,
    bool FlipV = false,
    string Blend = "mix",
    IReadOnlyList<Vector2>? Anchors = null);

/// <summary>A portable named animation clip: an ordered list of frame ids with one duration each.</summary>
public sealed record PortableCharacterClip(
    string Name,
    IReadOnlyList<string> Frames,
    IReadOnlyList<int> Durations,
    bool Loop = true,
    int LoopFrom = 0,
    int Views = 1,
    bool Instant = false);

/// <summary>A portable character bank: a character's frame table and clips sharing one scale, with an optional prefix and anchor depth bias.</summary>
public sealed record PortableCharacterBank(
    float PixelSize,
    float AnimationHz,
    bool GroundOrigin,
    bool CameraFacing,
    IReadOnlyList<PortableCharacterFrame> Frames,
    IReadOnlyList<PortableCharacterClip> Clips,
    string Prefix = "",
    float? AnchorDepthBias = null);

/// <summary>A portable dialogue style: the dialogue box position and size, portrait visibility and text wrapping.</summary>
public readonly record struct PortableDialogueStyle(Vector2 Position, Vector2 Size, bool ShowPortrait = true, bool Wrap = true);
