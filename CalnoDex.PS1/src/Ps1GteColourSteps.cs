namespace CalnoDex.PS1;

/// <summary>
/// Fixed-point step sizes used when converting GTE colour values.
/// </summary>
public static class Ps1GteColourSteps
{
    /// <summary>Normal step.</summary>
    public const float Normal = 4096.0f;
    /// <summary>Shade step.</summary>
    public const float Shade = 128.0f;

    /// <summary>Upper limit of a clamped colour step.</summary>
    public const float Limit = 1.9921875f;
}
