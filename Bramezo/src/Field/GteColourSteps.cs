namespace Bramezo.Field;

/// <summary>The step values DPCL (8008DA78) loads into
/// $ir1..$ir3 before the colour step.</summary>
public static class GteColourSteps
{
    public const float Normal = 4096f;

    public const float Shade = 128f;

    /// <summary>
    /// 1.9921875 is 255/128, the largest byte after Shade scaling.
    /// </summary>
    public const float Limit = 1.9921875f;
}
