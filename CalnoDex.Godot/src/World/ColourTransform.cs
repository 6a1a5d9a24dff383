using Godot;

namespace CalnoDex.World;

/// <summary>
/// A palette transform: each channel is scaled, the weighted grey of the colour is mixed in by
/// Grey, then Offset is added and Floor is the least value kept. Add selects additive drawing.
/// </summary>
public readonly record struct ColourTransform(float Scale, float Grey, Vector3 Offset, Vector3 Floor, bool Add)
{
    /// <summary>Whether the transform leaves colours as they are, so no override is needed.</summary>
    public bool Identity => Scale == 1f && Grey == 0f && Offset == Vector3.Zero && Floor == Vector3.Zero && !Add;
}
