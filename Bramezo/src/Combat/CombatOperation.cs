namespace Bramezo.Combat;

/// <summary>
/// Byte-backed, 57 values from Physical = 0 to GearEtherRepair = 56, then the enemy script's six
/// scripted commands from 57. Values are implicit, so inserting a name renumbers every later one.
/// </summary>
public enum CombatOperation : byte
{
    Physical, Healing, ResourceDamage, Drain, Status, PostAttack, ApplyDamage, StatusDuration,
    ExpireStatus, TickReadiness, SelectReady, ReloadReadiness, InitializeReadiness, BeginDecision,
    AppendAction, ChooseTarget, ChooseHiddenEnemy, ChooseMatchingLoadout, SelectPartyRow, CountRow,
    NavigateTarget, PrioritizeTargets, BeginSequence, AdvanceSequence, FinishSequence, CalculatePlan,
    AdvanceTurn, AwardResults, PublishNotices, CommitRewardGold, RollDrops, DeliverResults,
    FinalizeResults, ApplyLevels, ApplyApLevels, ApplyUnlocks, AttemptEscape, ItemEffect,
    ConsumeItem, SelectAbilityTargets, BuildItemInventory, ItemTransaction, Recovery, GearRepair,
    GearStatus, GearFuel, ReloadAllReadiness, SetHidden, ClearStatus, GearFrameRepair,
    ChooseAutomaticCommand, PayAutomaticEther, PrepareBoarding, GearDefenceRestore,
    GearStatusClear, GearMode4, GearEtherRepair,
    ScriptedDecision, ScriptedActor, ScriptedPartyTarget, ScriptedPlan, ScriptedActionState,
    ScriptedCommand
}
