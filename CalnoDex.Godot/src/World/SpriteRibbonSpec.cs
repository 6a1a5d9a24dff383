using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A ribbon drawn from a sprite's drawing anchors: the picture and its colour and blend; the
/// anchors it follows (the first Snapped of them jump, the rest trail by Follow, in steps of
/// Quantum); the rows of anchor weights that give its points; its width at ReferenceHeight screen
/// pixels; the texture columns it cycles through and the texture rows one segment spans; and,
/// every SegmentsPerLayer segments, a layer drawn in front or (per Behind) behind the sprite,
/// LayerDepth away from it.
/// </summary>
public sealed class SpriteRibbonSpec
{
    public Image Texture = null!;
    public Color Color = Colors.White;
    public string Blend = "mix";
    public int[] Anchors = Array.Empty<int>();
    public int Snapped;
    public float Follow = 1f;
    public float Quantum;
    public float[] Samples = Array.Empty<float>();
    public float Width = 1f;
    public float ReferenceHeight = 240f;
    public int Columns = 1;
    public float RowSpan = 1f;
    public int SegmentsPerLayer;
    public bool[] Behind = Array.Empty<bool>();
    public float LayerDepth;

    /// <summary>
    /// A picture, at least one anchor, at least two sample rows of one weight per anchor, and
    /// finite settings in range.
    /// </summary>
    public bool IsValid() =>
        Texture is not null && GodotObject.IsInstanceValid(Texture) && Texture.GetWidth() > 0
        && Blend is "mix" or "add" or "subtract"
        && Anchors is { Length: > 0 } && Array.TrueForAll(Anchors, anchor => anchor >= 0)
        && Snapped >= 0 && Snapped <= Anchors.Length
        && Samples is not null && Samples.Length % Anchors.Length == 0 && Samples.Length / Anchors.Length >= 2
        && Array.TrueForAll(Samples, float.IsFinite)
        && float.IsFinite(Follow) && Follow >= 0f && Follow <= 1f
        && float.IsFinite(Quantum) && Quantum >= 0f
        && float.IsFinite(Width) && Width >= 0f
        && float.IsFinite(ReferenceHeight) && ReferenceHeight > 0f
        && Columns >= 1 && float.IsFinite(RowSpan)
        && Behind is not null && (SegmentsPerLayer <= 0 || Behind.Length > 0)
        && float.IsFinite(LayerDepth);
}
