namespace Bramezo.Battling;

/// <summary>The attacker motion verb the uncapped frame reads at
/// <c>0x80099128</c> (<c>FUN_80024B00</c>).</summary>
public static class BattlingCommand
{
    /// <summary>
    /// None is zero, so a cleared command byte reads as no verb.
    /// </summary>
    public const byte None = 0;
    public const byte AttackA = 1;
    public const byte AttackB = 2;
    public const byte Shot = 3;
    public const byte Jump = 4;
    public const byte QuickStep = 5;
}
