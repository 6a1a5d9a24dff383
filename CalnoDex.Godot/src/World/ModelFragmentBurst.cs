using Godot;

namespace CalnoDex.World;

/// <summary>
/// How a model bursts into its triangles: each fragment flies out along its face normal at Speed
/// units per tick, with up to Spread added in a random direction, falls under Gravity (per tick
/// squared), spins at up to Spin radians per tick, and the burst lasts Ticks ticks, fading out
/// over the last FadeTicks of them.
/// </summary>
public readonly record struct ModelFragmentBurst(
    float Speed,
    float Spread,
    Vector3 Gravity,
    float Spin,
    int Ticks,
    int FadeTicks = 0)
{
    public bool IsValid => float.IsFinite(Speed) && float.IsFinite(Spread) && Spread >= 0f
        && Gravity.IsFinite() && float.IsFinite(Spin) && Ticks >= 1 && FadeTicks >= 0 && FadeTicks <= Ticks;
}
