namespace Bramezo.Combat;

/// <summary>How the battle's slots split between the party and the enemies.</summary>
public static class CombatParties
{
    /// <summary>Slots 0-2 are the party.</summary>
    public const int HeroCount = 3;

    /// <summary>Every battle slot, party and enemies together.</summary>
    public const int PartySize = BattleState.SlotCount;

    /// <summary>Slots 3-10 are the enemies.</summary>
    public const int MonsterCount = PartySize - HeroCount;
}
