namespace Bramezo.Battling;

/// <summary>Result fields the presentation harness reads
/// (<c>0x801D9E3C</c>, <c>0x801D9E3E</c>).</summary>
public static class BattlingResult
{
    public const byte None = 0;
    /// <summary>
    /// 0x7F marks a surrender, and zero means no result.
    /// </summary>
    public const byte GaveUp = 0x7F;
}
