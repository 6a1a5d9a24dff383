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
    FollowUp
}
