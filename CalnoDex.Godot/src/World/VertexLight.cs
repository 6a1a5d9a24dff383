using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A vertex light in the style of fixed-point lighting hardware: the back (ambient) colour, up to
/// three directions with one colour each, the steps normals and shades are quantised to, and the
/// limit a shade is clamped to. The limit may be infinite (no clamp).
/// </summary>
public sealed record VertexLight(
    Vector3 Back,
    Vector3[] Directions,
    Vector3[] Colours,
    float NormalSteps,
    float ShadeSteps,
    float ShadeLimit)
{
    /// <summary>At most three directions, one colour for each, and finite values throughout.</summary>
    public bool IsValid =>
        Directions is not null && Colours is not null
        && Directions.Length <= 3 && Colours.Length == Directions.Length
        && Back.IsFinite()
        && Array.TrueForAll(Directions, direction => direction.IsFinite())
        && Array.TrueForAll(Colours, colour => colour.IsFinite())
        && float.IsFinite(NormalSteps) && NormalSteps > 0f
        && float.IsFinite(ShadeSteps) && ShadeSteps > 0f
        && !float.IsNaN(ShadeLimit) && ShadeLimit >= 0f;
}
