namespace Bramezo.Battling;

/// <summary>The action space at <c>0x801EF40C</c>.</summary>
public static class BattlingAction
{
    /// <summary>
    /// Values step by two; 1 and odd values have no name here.
    /// </summary>
    public const byte Free = 0;
    public const byte Attacking = 2;
    public const byte QuickStep = 4;
}
