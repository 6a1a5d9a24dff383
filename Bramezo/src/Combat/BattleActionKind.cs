namespace Bramezo.Combat;

/// <summary>
/// End is zero, the value of a default-initialised action.
/// </summary>
public enum BattleActionKind : byte
{
    End,
    Attack,
    Approach,
    Animation,
    CopyEnemy,
    ShowName,
    Delay,
    Camera,
    HideName,
    Relocate,
    Return,
    Item,
    DefaultAnimation,
    CastPrepare,
    PrepareAbility,
    FollowUp,
    // The fire attack and the enemy script's plan owners follow the drawn kinds, so the values
    // above keep their numbers.
    FireAttack,
    Alert,
    Announce,
    Recognize,
    Hide,
    Scan,
    Strike,
    Guard,
    NamedGuard,
    Halt,
    Analyse
}
