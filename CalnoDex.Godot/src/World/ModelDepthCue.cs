using Godot;

namespace CalnoDex.World;

/// <summary>
/// Depth cueing for models: the colours blended in at the near and far ends, and the bias and
/// scale that turn view depth into the blend weight.
/// </summary>
public readonly record struct ModelDepthCue(Color Near, Color Far, float Bias, float Scale)
{
    public bool IsValid => float.IsFinite(Near.R) && float.IsFinite(Near.G) && float.IsFinite(Near.B)
        && float.IsFinite(Far.R) && float.IsFinite(Far.G) && float.IsFinite(Far.B)
        && float.IsFinite(Bias) && float.IsFinite(Scale);
}
