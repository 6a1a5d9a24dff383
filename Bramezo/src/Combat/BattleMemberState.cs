namespace Bramezo.Combat;

/// <summary>A party member's HUD state: it holds the command window (1) or has yielded it.</summary>
public static class BattleMemberState
{
    /// <summary>Not commanding: its gauge is linked before the commanding member's.</summary>
    public const int Yielded = 0;
}
