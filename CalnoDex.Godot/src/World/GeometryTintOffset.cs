using System;

namespace CalnoDex.World;

/// <summary>
/// A colour offset applied to the field geometry: the base each channel starts from (its own
/// value, half, a quarter, the mean of the three, or black), the per-channel offsets added to it,
/// the unit the 0..255 channels are rescaled to, and the ceiling the result is clamped to.
/// </summary>
public readonly record struct GeometryTintOffset(
    GeometryTintBase Base,
    int Red,
    int Green,
    int Blue,
    int Unit = 255,
    int Ceiling = 255)
{
    public bool IsValid => Enum.IsDefined(Base) && Unit > 0 && Ceiling >= 0;

    /// <summary>
    /// One channel of a colour in 0..Unit moved toward its offset base. keep is a weight out of
    /// 32: at 32 the source comes back unchanged, at 0 the offset base does.
    /// </summary>
    public int Apply(int red, int green, int blue, int channel, int keep)
    {
        int source = channel switch { 0 => red, 1 => green, _ => blue };
        int offset = channel switch { 0 => Red, 1 => Green, _ => Blue };
        int reserve = Base switch
        {
            GeometryTintBase.Own => source + offset,
            GeometryTintBase.Half => (source >> 1) + offset,
            GeometryTintBase.Quarter => (source >> 2) + offset,
            GeometryTintBase.Mean => (red + green + blue) / 3 + offset,
            _ => 0,
        };
        return Math.Clamp(reserve + (source - reserve) * keep / 32, 0, Ceiling);
    }
}
