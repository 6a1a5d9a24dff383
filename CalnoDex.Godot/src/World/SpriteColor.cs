using Godot;

namespace CalnoDex.World;

/// <summary>
/// A sprite or model tint in double channels, where 1 is the drawing's own colour.
/// </summary>
public readonly record struct SpriteColor(double Red, double Green, double Blue, double Alpha)
{
    public static SpriteColor White => new(1.0, 1.0, 1.0, 1.0);

    /// <summary>The tint as a Godot colour, for shader parameters and material colours.</summary>
    public Color Drawing => new((float)Red, (float)Green, (float)Blue, (float)Alpha);
}
