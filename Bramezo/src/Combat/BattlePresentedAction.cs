/*
 * Bundles a queue id, program, acting slot and character, plus display flags.
 */
namespace Bramezo.Combat;

public readonly record struct BattlePresentedAction
    (long QueueId, BattleProgram Program, int ActorSlot, CharacterState Actor,
    bool NameShown, bool PoseShown, bool AttackShown, bool ActorAttackShown, int AccuracyCleanseMask);
