using System;

namespace CalnoDex.World;

/// <summary>
/// An authored camera ease: its shape and the power of its curve. A power of 0 or less uses
/// the plain quadratic curve; the default ease is linear.
/// </summary>
public readonly record struct CameraEase(CameraEaseShape Shape, int Power)
{
    /// <summary>Maps linear progress (clamped to 0..1) to eased progress.</summary>
    public float Apply(float progress)
    {
        float t = Math.Clamp(progress, 0f, 1f);
        if (float.IsNaN(progress)) t = 1f;
        float power = Power > 0 ? Power : 2;
        return Shape switch
        {
            CameraEaseShape.In => MathF.Pow(t, power),
            CameraEaseShape.Out => 1f - MathF.Pow(1f - t, power),
            CameraEaseShape.InOut => t < 0.5f
                ? 0.5f * MathF.Pow(2f * t, power)
                : 1f - 0.5f * MathF.Pow(2f - 2f * t, power),
            _ => t,
        };
    }
}
