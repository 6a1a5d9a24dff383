using System;
using CalnoDex.Combat;

namespace Bramezo.Combat;

/// <summary>
/// The command dispatcher and the turn: readiness, the active turn and its action lists, the
/// on-foot formulas, damage application, the enemy script's commands, escape and the results.
/// </summary>
public sealed partial class XenogearsCombatRules
{
    /// <summary>The most AP a member can stock for combinations.</summary>
    public const int ApStockLimit = 28;

    /// <summary>Runs one command against the live encounter.</summary>
    CommandResult Execute(BramezoWorld world, in CombatCommand command,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
    {
        BattleState battle = world.Battle;
        if (battle == null)
            return new CommandResult(false, "Combat commands run inside an encounter.");
        switch (command.Operation)
        {
            case CombatOperation.Physical: return Physical(world, battle, in command);
            case CombatOperation.Healing: return Healing(battle, in command);
            case CombatOperation.ResourceDamage: return ResourceDamage(world, battle, in command, false);
            case CombatOperation.Drain: return ResourceDamage(world, battle, in command, true);
            case CombatOperation.Status: return FootStatus(world, battle, in command);
            case CombatOperation.PostAttack: return PostAttack(world, battle, in command);
            case CombatOperation.ApplyDamage: return ApplyDamage(battle);
            case CombatOperation.StatusDuration: return DeclareStatus(battle, in command);
            case CombatOperation.ExpireStatus: return ExpireStatus(battle, command.Target);
            case CombatOperation.TickReadiness: return TickReadiness(battle);
            case CombatOperation.SelectReady: return SelectReady(battle);
            case CombatOperation.ReloadReadiness: return ReloadReadiness(world, battle, command.Target);
            case CombatOperation.InitializeReadiness: return InitializeReadiness(world, battle);
            case CombatOperation.BeginDecision: return BeginDecision(battle);
            case CombatOperation.AppendAction: return AppendAction(battle, in command);
            case CombatOperation.ChooseTarget: return ChooseTarget(world, battle, in command);
            case CombatOperation.NavigateTarget: return NavigateTarget(battle);
            case CombatOperation.PrioritizeTargets: return Prioritize(battle, in command);
            case CombatOperation.BeginSequence: return BeginSequence(battle, command.Attacker);
            case CombatOperation.AdvanceSequence: return AdvanceSequence(battle);
            case CombatOperation.FinishSequence: return FinishSequence(battle);
            case CombatOperation.CalculatePlan: return CalculatePlan(world, battle, in command, executor);
            case CombatOperation.AdvanceTurn: return AdvanceTurn(world, battle, executor);
            case CombatOperation.AwardResults: return AwardResults(battle);
            case CombatOperation.PublishNotices: battle.Rewards.NoticesReady = true; return CommandResult.Success;
            case CombatOperation.CommitRewardGold: return CommitRewardGold(world, battle);
            case CombatOperation.RollDrops: return RollDrops(world, battle);
            case CombatOperation.DeliverResults: return DeliverResults(world, battle, in command);
            case CombatOperation.FinalizeResults: battle.Rewards.Finalized = true; return CommandResult.Success;
            case CombatOperation.ApplyLevels: return ApplyLevels(battle);
            case CombatOperation.ApplyApLevels: return ApplyApLevels(battle);
            case CombatOperation.ApplyUnlocks: return ApplyUnlocks(world, battle);
            case CombatOperation.AttemptEscape: return AttemptEscape(world, battle, command.Attacker);
            case CombatOperation.ItemEffect:
            case CombatOperation.ConsumeItem:
            case CombatOperation.SelectAbilityTargets:
            case CombatOperation.BuildItemInventory:
            case CombatOperation.ItemTransaction:
                return ExecuteItem(world, in command, executor);
            case CombatOperation.Recovery: return Recovery(battle, in command);
            case CombatOperation.GearRepair: return GearRecovery(battle, in command, 0);
            case CombatOperation.GearFrameRepair: return GearRecovery(battle, in command, 1);
            case CombatOperation.GearEtherRepair: return GearRecovery(battle, in command, 2);
            case CombatOperation.GearStatus: return ExecuteGearStatus(world, battle, in command);
            case CombatOperation.GearFuel: return ExecuteGearFuel(battle, in command);
            case CombatOperation.ReloadAllReadiness:
                return ReloadAll(world, battle, out string reloadError) ? CommandResult.Success : new CommandResult(false, reloadError);
            case CombatOperation.SetHidden: return SetHidden(battle, in command);
            case CombatOperation.ClearStatus: return ClearStatusBits(world, battle, in command);
            case CombatOperation.ChooseAutomaticCommand: return ChooseAutomaticCommand(world, battle, command.Attacker);
            case CombatOperation.PayAutomaticEther: return PayAutomaticEther(battle, in command);
            case CombatOperation.PrepareBoarding: return PrepareBoarding(battle, command.Attacker);
            case CombatOperation.GearDefenceRestore: return GearTargetEdit(battle, in command, 0);
            case CombatOperation.GearStatusClear: return GearTargetEdit(battle, in command, 1);
            case CombatOperation.GearMode4: return GearTargetEdit(battle, in command, 2);
            case CombatOperation.ScriptedDecision: return ScriptedDecision(battle, in command);
            case CombatOperation.ScriptedActor: return ScriptedActor(battle, in command);
            case CombatOperation.ScriptedPartyTarget: return ScriptedPartyTarget(world, battle, in command);
            case CombatOperation.ScriptedPlan: return ScriptedPlan(battle, in command);
            case CombatOperation.ScriptedActionState: return ScriptedActionState(battle, in command);
            case CombatOperation.ScriptedCommand: return ScriptedCommand(battle);
            default:
                return new CommandResult(false, $"Combat operation {command.Operation} has no rule.");
        }
    }

    // --- Formulas on foot ---

    /// <summary>
    /// A physical or exchange attack on one target. A mounted attacker fights with its Gear's
    /// formula. On foot the hit is rolled first (forced misses and hits, a guard's graze, then
    /// accuracy against evasion), then offence against defence with the elements, the power
    /// scale, a spread roll, and the cap.
    /// </summary>
    CommandResult Physical(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant attacker, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        if (attacker.Mounted)
            return ExecuteGearPhysical(world, battle, in arguments, attacker, target);
        CharacterState a = attacker.Character;
        CharacterState t = target.Character;
        int flags = arguments.AttackFlags;
        bool exchange = (flags & 256) != 0;
        ref DamagePacket packet = ref battle.Damage[target.Slot];

        // 1 hit, 2 graze, 3 miss, as the Gear roll.
        int hit;
        if ((flags & 4096) != 0 || ((t.Status84 | t.Status86) & 256) != 0)
            hit = 3;
        else if ((t.Status7c & 8192) != 0 || (flags & 32768) != 0)
            hit = 1;
        else if ((t.EntityFlags & 1) != 0)
            hit = Roll(world) % 100 < 95 ? 2 : 1;
        else
        {
            int threshold = a.CombatHit + arguments.HitModifier - t.CombatEvade;
            hit = (short)(Roll(world) % 100 - threshold) >= 85 ? 3 : 1;
        }

        if (!Offence(in arguments, attacker, target, out int offence, out string error))
            return new CommandResult(false, error);
        int defence = Defence(battle, in arguments, target);
        ElementModifier(in arguments, attacker, target, ref offence, ref defence, ref hit);

        int power = (flags & 1024) != 0 ? 20 : arguments.Power;
        int amount = RolledAmount(world, in arguments, exchange, offence, defence, power);

        switch (hit)
        {
            case 1:
                packet.Type = 0;
                break;
            case 2:
                // A guarded hit on foot keeps half.
                packet.Type = 5;
                amount /= 2;
                break;
            case 3:
                amount = 0;
                packet.Type = 4;
                break;
            case 4:
                packet.Type = 2;
                break;
        }
        if (battle.EtherCastFailed && exchange && amount != 0)
            amount /= 3;
        packet.Amount = Math.Clamp(amount, 0, battle.FootDamageCap);
        return CommandResult.Success;
    }

    /// <summary>Restores the target's HP by the caster's Ether times power, kept to sixteen bits.</summary>
    static CommandResult Healing(BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant caster, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        ref DamagePacket packet = ref battle.Damage[target.Slot];
        packet.Type = 2;
        packet.Amount = caster.Character.CombatEther * arguments.Power & 0xFFFF;
        return CommandResult.Success;
    }

    /// <summary>
    /// Restores power twentieths of the target's maximum: HP, or with the exchange flag Ether.
    /// </summary>
    static CommandResult Recovery(BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out _, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        ref DamagePacket packet = ref battle.Damage[target.Slot];
        if ((arguments.AttackFlags & 256) != 0)
        {
            packet.Type = 3;
            packet.Amount = target.Character.CombatMaxEp * arguments.Power / 20;
        }
        else
        {
            packet.Type = 2;
            packet.Amount = target.MaxHp * arguments.Power / 20;
        }
        return CommandResult.Success;
    }

    /// <summary>
    /// Damage by a share of the target's maximum: selector 6 is HP and any other Ether, power
    /// percent of it. An accuracy mode rolls against the accuracy first. A drain gives the same
    /// amount back to the attacker.
    /// </summary>
    static CommandResult ResourceDamage(BramezoWorld world, BattleState battle, in CombatCommand arguments, bool drain)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant attacker, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        ref DamagePacket packet = ref battle.Damage[target.Slot];
        if (arguments.AccuracyMode != 0 && Roll(world) % 100 >= arguments.Accuracy)
        {
            packet.Type = 4;
            packet.Amount = 0;
            return CommandResult.Success;
        }
        bool hp = arguments.StatSelector == 6;
        long amount = (hp ? target.MaxHp : target.Character.CombatMaxEp) * arguments.Power / 100;
        packet.Type = hp ? 0 : 1;
        packet.Amount = Math.Clamp(amount, 0, target.Mounted ? battle.GearDamageCap : battle.FootDamageCap);
        if (drain && !ReferenceEquals(attacker, target))
        {
            ref DamagePacket gained = ref battle.Damage[attacker.Slot];
            gained.Type = hp ? 2 : 3;
            gained.Amount = packet.Amount;
        }
        return CommandResult.Success;
    }

    /// <summary>
    /// A status on an on-foot target: registered through the status selector, its duration
    /// declared on success; a refusal shows as type 6. A Gear takes statuses only through its
    /// own records.
    /// </summary>
    static CommandResult FootStatus(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant attacker, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        bool applied = !target.Mounted
            && ApplyStatusSelector(world, battle, target, arguments.Accuracy, arguments.Group, arguments.Mask);
        if (applied)
            SetStatusDuration(attacker, target, arguments.ModifierTarget ?? attacker, arguments.Group,
                arguments.Mask, arguments.Power);
        else
            battle.Damage[target.Slot].Type = 6;
        return CommandResult.Success;
    }

    /// <summary>
    /// What follows a hit: a Gear target's post-hit adjustments, or on foot the record's status
    /// rider on a landed hit, rolled against the attacker's special accuracy.
    /// </summary>
    static CommandResult PostAttack(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant attacker, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        if (target.Mounted)
            return GearPostAttack(world, battle, attacker, target);
        if (battle.Damage[target.Slot].Type is 0 && (arguments.AttackFlags & 2048) != 0 && arguments.Mask != 0
            && ApplyStatusSelector(world, battle, target, attacker.Character.SpecialAccuracy, arguments.Group, arguments.Mask))
            SetStatusDuration(attacker, target, attacker, arguments.Group, arguments.Mask, 5);
        return CommandResult.Success;
    }

    /// <summary>A declared status's duration (the item and record riders' duration 5).</summary>
    static CommandResult DeclareStatus(BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant caster, out BattleParticipant recipient))
            return new CommandResult(false, "Invalid combat participant.");
        SetStatusDuration(caster, recipient, arguments.ModifierTarget ?? caster, arguments.Group,
            arguments.Mask, arguments.Power);
        return CommandResult.Success;
    }

    /// <summary>Clears the mask's status bits from an on-foot target when the accuracy roll lands.</summary>
    static CommandResult ClearStatusBits(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        if (!TryParticipants(battle, arguments, out _, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        if (Roll(world) % 100 >= arguments.Accuracy)
        {
            battle.Damage[target.Slot].Type = 6;
            return CommandResult.Success;
        }
        CharacterState t = target.Character;
        // The down bit is never cleared here.
        t.Status7c &= ~(arguments.Mask & 0x7FFF) & 0xFFFF;
        return CommandResult.Success;
    }

    /// <summary>
    /// A Gear's repair: kind 0 restores power percent of its maximum HP, kind 1 the whole frame,
    /// kind 2 the caster's Ether times power.
    /// </summary>
    static CommandResult GearRecovery(BattleState battle, in CombatCommand arguments, int kind)
    {
        if (!TryParticipants(battle, arguments, out BattleParticipant caster, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        GearState gear = target.Character.Gear;
        ref DamagePacket packet = ref battle.Damage[target.Slot];
        packet.Type = 2;
        packet.Amount = kind switch
        {
            0 => gear.MaxHp * arguments.Power / 100,
            1 => Math.Max(0, gear.MaxHp - gear.Hp),
            _ => caster.Character.CombatEther * arguments.Power & 0xFFFF,
        };
        return CommandResult.Success;
    }

    /// <summary>
    /// Gear edits without a number: kind 0 restores the defence lost, kind 1 clears the Gear's
    /// statuses but its down bit, kind 2 raises attack level 4 for three turns.
    /// </summary>
    static CommandResult GearTargetEdit(BattleState battle, in CombatCommand arguments, int kind)
    {
        if (!TryParticipants(battle, arguments, out _, out BattleParticipant target))
            return new CommandResult(false, "Invalid combat participant.");
        GearState gear = target.Character.Gear;
        switch (kind)
        {
            case 0:
                target.GearDefenceLoss = 0;
                break;
            case 1:
                gear.Status7c &= 0x8000;
                gear.Status80 = 0;
                gear.Status84 = 0;
                break;
            default:
                target.AttackLevel = 4;
                target.Mode4Turns = 3;
                break;
        }
        return CommandResult.Success;
    }

    /// <summary>
    /// Applies every typed packet to its participant: 0 and 5 take HP, 1 Ether, 11 fuel; 2 and 8
    /// restore HP, 3 and 9 Ether, 10 fuel. A mounted participant's HP and fuel are its Gear's.
    /// HP at 0 downs the participant and marks it defeated; a down participant takes no healing.
    /// </summary>
    static CommandResult ApplyDamage(BattleState battle)
    {
        for (int slot = 0; slot < BattleState.SlotCount; slot++)
        {
            DamagePacket packet = battle.Damage[slot];
            BattleParticipant participant = battle[slot];
            if (packet.Type < 0 || !participant.Filled)
                continue;
            CharacterState c = participant.Character;
            GearState gear = c.Gear;
            bool mounted = participant.Mounted;
            bool down = ((mounted ? gear.Status7c : c.Status7c) & 0x8000) != 0;
            long amount = packet.Amount;
            // During an item's flush the base maxima cap a restore.
            long maxHp = mounted ? gear.MaxHp : battle.HealBaseStats ? c.MaxHp : c.CombatMaxHp;
            long maxEp = battle.HealBaseStats ? c.MaxEp : c.CombatMaxEp;
            switch (packet.Type)
            {
                case 0 or 5:
                    if (mounted) gear.Hp = Math.Max(0, gear.Hp - amount);
                    else c.Hp = Math.Max(0, c.Hp - amount);
                    break;
                case 1:
                    c.Ep = Math.Max(0, c.Ep - amount);
                    break;
                case 11:
                    gear.Fuel = Math.Max(0, gear.Fuel - amount);
                    break;
                case 2 or 8:
                    if (down) continue;
                    if (mounted) gear.Hp = Math.Min(maxHp, gear.Hp + amount);
                    else c.Hp = Math.Min(maxHp, c.Hp + amount);
                    break;
                case 3 or 9:
                    if (down) continue;
                    c.Ep = Math.Min(maxEp, c.Ep + amount);
                    break;
                case 10:
                    if (down) continue;
                    gear.Fuel = Math.Min(gear.MaxFuel, gear.Fuel + amount);
                    break;
                default:
                    continue;
            }
            battle.HpChanged[slot] = true;
            if (participant.Hp <= 0 && !down)
            {
                if (mounted) gear.Status7c |= 0x8000;
                c.Status7c |= 0x8000;
                battle.DefeatedMask |= 1 << slot;
            }
        }
        return CommandResult.Success;
    }

    // --- Readiness and the turn ---

    /// <summary>The battle's first boundary: every readiness reloaded, and the clock starts.</summary>
    static CommandResult InitializeReadiness(BramezoWorld world, BattleState battle)
    {
        if (!ReloadAll(world, battle, out string error))
            return new CommandResult(false, error);
        battle.Timing.InitializeCompleted = ++battle.Timing.InitializeRequested;
        battle.Phase = BattlePhase.Waiting;
        battle.Cycle.Stage = TurnStage.Time;
        return CommandResult.Success;
    }

    /// <summary>
    /// One clock tick: every standing combatant's readiness counts down, and the first slot to
    /// reach zero (or a script's forced actor) is selected.
    /// </summary>
    static CommandResult TickReadiness(BattleState battle)
    {
        BattleTiming timing = battle.Timing;
        int ready = -1;
        // A script's forced actor (stored one-based) acts next whatever its readiness.
        if (timing.ForcedActor is > 0 and <= BattleState.SlotCount && Standing(battle[timing.ForcedActor - 1]))
            ready = timing.ForcedActor - 1;
        timing.ForcedActor = 0;
        for (int slot = 0; slot < BattleState.SlotCount && ready < 0; slot++)
        {
            BattleParticipant participant = battle[slot];
            if (!Standing(participant))
                continue;
            if (participant.Readiness > 0)
                participant.Readiness--;
            if (participant.Readiness <= 0)
                ready = slot;
        }
        timing.Completed = timing.Requested;
        if (ready < 0)
            return CommandResult.Success;
        battle[ready].ReadinessReady = 1;
        timing.ActiveSlot = ready;
        timing.SelectCompleted = ++timing.SelectRequested;
        battle.Cycle.Stage = TurnStage.Selected;
        return CommandResult.Success;
    }

    /// <summary>The selected combatant's statuses come up for expiry.</summary>
    static CommandResult SelectReady(BattleState battle)
    {
        int slot = battle.Timing.ActiveSlot;
        if ((uint)slot >= BattleState.SlotCount || !battle[slot].Filled)
            return new CommandResult(false, $"No combatant is ready in slot {slot}.");
        battle.StatusExpiration.Target = battle[slot];
        battle.StatusExpiration.Requested++;
        battle.Phase = slot < 3 ? BattlePhase.Player : BattlePhase.Enemy;
        battle.Cycle.Stage = TurnStage.Status;
        return CommandResult.Success;
    }

    /// <summary>
    /// The acting combatant's timed statuses count one turn down: a Gear's through its own
    /// timers, a fighter on foot through the status timers, each clearing its bits at zero.
    /// </summary>
    static CommandResult ExpireStatus(BattleState battle, BattleParticipant target)
    {
        if (target == null || !ReferenceEquals(battle[target.Slot], target) || !target.Filled)
            return new CommandResult(false, "No combatant's statuses are due to expire.");
        CharacterState c = target.Character;
        int expired = 0;
        if (target.Mounted)
            ExpireGearStatus(c);
        else
        {
            foreach (var (group, mask, timer) in FootTimers)
            {
                int word = group switch { 0 => c.Status7c, 2 => c.Status80, 5 => c.Status84, 7 => c.Status88, _ => c.Status8c };
                if ((word & mask) == 0)
                    continue;
                int remaining = timer == 0 ? c.StopTicks : c.StatusTimers[timer - 1];
                remaining = (remaining - 1) & 255;
                if (timer == 0) c.StopTicks = remaining; else c.StatusTimers[timer - 1] = remaining;
                if (remaining != 0)
                    continue;
                word &= ~mask & 0xFFFF;
                switch (group)
                {
                    case 0: c.Status7c = word; break;
                    case 2: c.Status80 = word; break;
                    case 5: c.Status84 = word; break;
                    case 7: c.Status88 = word; break;
                    default: c.Status8c = word; break;
                }
                expired |= mask;
            }
        }
        StatusExpiration expiration = battle.StatusExpiration;
        expiration.ExpiredMask = expired;
        expiration.Completed = expiration.Requested;
        battle.Timing.ReloadTarget = target;
        battle.Cycle.Stage = TurnStage.Reloaded;
        return CommandResult.Success;
    }

    /// <summary>The on-foot timed statuses: group, bits and timer (0 the stop counter, else StatusTimers at one less).</summary>
    static readonly (int Group, int Mask, int Timer)[] FootTimers =
    [
        (0, 0x2000, 0), (0, 0x1000, 1), (2, 0x1000, 2), (2, 0x800, 3), (5, 0x8000, 4), (5, 0x4000, 5),
        (7, 0x8000, 9), (7, 0x4000, 10), (7, 0x1000, 11), (9, 0xF000, 12), (9, 0x0F00, 13),
    ];

    /// <summary>
    /// The acting combatant's turn begins; its readiness reloads when the turn ends, from the
    /// record it last attacked with (none for a guard or an idle turn). A party member's inputs
    /// and AP are reset for the command phase; an enemy's turn program is queued. A skipped turn
    /// is served at once.
    /// </summary>
    static CommandResult ReloadReadiness(BramezoWorld world, BattleState battle, BattleParticipant target)
    {
        if (target == null || !ReferenceEquals(battle[target.Slot], target) || !target.Filled)
            return new CommandResult(false, "No combatant's turn is due to begin.");
        target.ReadinessReady = 0;
        battle.LastAttack = battle.LastAttack with { Record = 0 };
        CharacterState c = target.Character;
        // A guard lasts until the guarding combatant's next turn.
        c.EntityFlags &= 0xFE;
        if (target.Mode4Turns > 0 && --target.Mode4Turns == 0 && target.AttackLevel == 4)
            target.AttackLevel = 0;
        target.CommandTable = CommandTable(world, target);
        TurnCycle cycle = battle.Cycle;
        cycle.Slot = target.Slot;
        cycle.Kind = TurnKindOf(target);
        cycle.Requested++;
        cycle.Stage = TurnStage.Active;
        battle.Records.BeginTurn();
        battle.ConditionMessage = 0;
        if (target.Slot < 3)
        {
            battle.PlayerPlan.Clear();
            battle.RemainingAp = c.ApPerTurn;
            battle.InputCount = 0;
            battle.Chain = 0;
            battle.GearStep = 0;
            battle.GearTier = -1;
            Array.Clear(battle.GearInputs);
            battle.FormationCommitted = false;
            battle.Combo = false;
            battle.DeathblowsTriggered = 0;
            battle.Selection.Stage = BattleSelectionStage.Idle;
        }
        else
        {
            BattleActionQueue queue = battle.Queue;
            queue.ExpectedActor = target;
            queue.ExpectedProgram = BattleProgram.Turn;
            queue.Requested++;
        }
        // A skipped turn is served at once; an enemy's queued program is then only removed.
        if (cycle.Kind == TurnKind.Skipped)
            cycle.Completed = cycle.Requested;
        return CommandResult.Success;
    }

    /// <summary>
    /// The turn's supervisor, before every boundary step: an outcome ends the battle; a served
    /// turn with its actions played ends with the actor's readiness reloaded, its turn-end
    /// recovery and the end poses; finished poses return the battle to the clock.
    /// </summary>
    CommandResult AdvanceTurn(BramezoWorld world, BattleState battle,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
    {
        TurnCycle cycle = battle.Cycle;
        if (cycle.Stage is TurnStage.Start or TurnStage.Finished or TurnStage.Initialized)
            return CommandResult.Success;
        BattleActionQueue queue = battle.Queue;
        bool idle = queue.Requested == queue.Completed && !queue.Playback.AwaitingPlayback;
        if (idle && Outcome(battle))
        {
            cycle.Result = battle.Phase;
            cycle.Stage = TurnStage.Finished;
            return CommandResult.Success;
        }
        switch (cycle.Stage)
        {
            case TurnStage.Active:
            case TurnStage.PostWait:
                if (!idle || cycle.Requested == 0 || cycle.Completed != cycle.Requested)
                    return CommandResult.Success;
                BattleParticipant actor = battle[cycle.Slot];
                if (actor.Slot < 3 && actor.Filled)
                {
                    CommandPhaseReturned(world, battle);
                    // The turn's unspent AP joins the stock for combinations.
                    CharacterState c = actor.Character;
                    c.ApStock = Math.Min(ApStockLimit, c.ApStock + Math.Max(0, battle.RemainingAp));
                    battle.RemainingAp = 0;
                    battle.Selection.Stage = BattleSelectionStage.Idle;
                }
                if (actor.Filled)
                {
                    if (!ReloadValue(world, battle, actor, out int value, out string error))
                        return new CommandResult(false, error);
                    actor.Readiness = actor.ReadinessSaved = value;
                    battle.Timing.ReloadValue = value;
                    battle.Timing.ReloadCompletedSlot = actor.Slot;
                }
                CommandResult recovered = TurnEndStatus(world, battle, actor, executor);
                if (!recovered.Succeeded)
                    return recovered;
                battle.TurnEnd.Requested++;
                // Without a drawing layer to present the end poses, they are over at once.
                if (!battle.TurnEnd.Presented)
                    battle.TurnEnd.Completed = battle.TurnEnd.Requested;
                cycle.Stage = TurnStage.Poses;
                return CommandResult.Success;
            case TurnStage.Poses:
                if (battle.TurnEnd.Requested != battle.TurnEnd.Completed)
                    return CommandResult.Success;
                battle.Phase = BattlePhase.Waiting;
                cycle.Stage = TurnStage.Time;
                return CommandResult.Success;
            case TurnStage.Check:
                cycle.Stage = TurnStage.Time;
                return CommandResult.Success;
            default:
                return CommandResult.Success;
        }
    }

    /// <summary>A standing combatant: seated, shown, above 0 HP and not down.</summary>
    static bool Standing(BattleParticipant participant) =>
        participant.Filled && !participant.Hidden && participant.Hp > 0
        && ((participant.Mounted ? participant.Character.Gear.Status7c : participant.Character.Status7c) & 0x8000) == 0;

    /// <summary>Victory once no shown enemy stands, defeat once no party member does; an escape is already decided.</summary>
    static bool Outcome(BattleState battle)
    {
        if (battle.Phase is BattlePhase.Escaped or BattlePhase.Victory or BattlePhase.Defeat)
            return true;
        bool party = false, enemies = false;
        for (int slot = 0; slot < BattleState.SlotCount; slot++)
            if (Standing(battle[slot]))
            {
                if (slot < 3) party = true; else enemies = true;
            }
        if (!party) battle.Phase = BattlePhase.Defeat;
        else if (!enemies) battle.Phase = BattlePhase.Victory;
        else return false;
        return true;
    }

    // --- The action list ---

    /// <summary>
    /// Takes the queued action's plan into the playback sequence: the party's plan or the
    /// enemy's published one. Each action gets its target from its mask, an approach its route
    /// between the two rows, and a return the actor's home.
    /// </summary>
    static CommandResult BeginSequence(BattleState battle, BattleParticipant actor)
    {
        if (actor == null || !ReferenceEquals(battle[actor.Slot], actor) || !actor.Filled)
            return new CommandResult(false, "The action has no acting combatant.");
        BattleActionQueue queue = battle.Queue;
        queue.Running = queue.Requested;
        queue.Actor = actor;
        queue.Program = queue.ExpectedProgram;
        var plan = actor.Slot < 3 ? battle.PlayerPlan : battle.Decisions.Plan;
        for (int index = 0; index < plan.Count; index++)
        {
            BattleAction action = plan[index];
            if (action.TargetMask != 0 && (action.Target == 0 || (action.TargetMask & (1 << action.Target)) == 0))
                action.Target = System.Numerics.BitOperations.TrailingZeroCount(action.TargetMask);
            if (action.Kind == BattleActionKind.Approach && action.Route == null
                && (uint)actor.Row < (uint)battle.Routes.Length && (uint)action.Target < 11
                && (uint)battle[action.Target].Row < (uint)battle.Routes[actor.Row].Length)
                action.Route = battle.Routes[actor.Row][battle[action.Target].Row];
            if (action.Kind == BattleActionKind.Return)
                action.Home = actor.Home;
            plan[index] = action;
        }
        if (actor.Slot < 3)
            queue.Playback.Begin(ref battle.PlayerPlan);
        else
            queue.Playback.Begin(ref battle.Decisions.Plan);
        ClearDamage(battle);
        return CommandResult.Success;
    }

    /// <summary>
    /// Calculates the prepared actions: each attack runs its record's commands against each
    /// target and applies the packets, an item runs its transaction; each action keeps the
    /// packets as its impact. A party member's attacks then draw its target's reaction.
    /// </summary>
    CommandResult CalculatePlan(BramezoWorld world, BattleState battle, in CombatCommand command,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
    {
        BattleParticipant actor = command.Attacker;
        if (actor == null || !ReferenceEquals(battle[actor.Slot], actor) || !actor.Filled)
            return new CommandResult(false, "The calculation has no acting combatant.");
        if (battle.Queue.Playback.Phase != SequencePhase.Prepared)
            return CommandResult.Success;
        AttackProfile profile = null;
        // The same search as the technique queries: a profile for every actor ends it, otherwise
        // the last one for the character in its current form wins.
        foreach (AttackProfile candidate in command.Profiles ?? Array.Empty<AttackProfile>())
        {
            if (candidate.Character == -1) { profile = candidate; break; }
            if (candidate.Character == actor.Character.Id
                && candidate.Gear == (actor.Mounted ? actor.Character.Gear.Id : -1))
                profile = candidate;
        }
        bool attacked = false;
        Span<BattleAction> preparation = battle.Queue.Playback.Preparation;
        for (int index = 0; index < preparation.Length; index++)
        {
            ref BattleAction action = ref preparation[index];
            int mask = action.TargetMask != 0 ? action.TargetMask : 1 << action.Target;
            if (action.Kind is BattleActionKind.Attack or BattleActionKind.FireAttack)
            {
                ClearDamage(battle);
                int record = action.DamageRecord;
                if (profile != null && (uint)record < (uint)profile.Records.Length && profile.Records[record] is { } table)
                {
                    DescribeAttack(battle, actor, profile, record, record);
                    for (int slot = 0; slot < BattleState.SlotCount; slot++)
                    {
                        if ((mask & (1 << slot)) == 0 || table[slot] is not { } steps || !battle[slot].Filled)
                            continue;
                        foreach (CommandStep<BramezoWorld, CombatCommand> step in steps)
                        {
                            if (step.When is { } when && !when(world))
                                continue;
                            CommandResult result = executor.ExecuteChild(world, step.Command);
                            if (!result.Succeeded)
                                return result;
                        }
                    }
                }
                if (actor.Mounted)
                {
                    AdvanceAttackLevel(battle, actor, record);
                    if (actor.Slot < 3) ConsumeGearAmmunition(world, actor.Character.Gear, record);
                }
                CopyImpact(battle, ref action);
                CommandResult applied = ApplyDamage(battle);
                if (!applied.Succeeded)
                    return applied;
                attacked = true;
            }
            else if (action.Kind == BattleActionKind.Item)
            {
                var transaction = new CombatCommand(CombatOperation.ItemTransaction, Attacker: actor,
                    Mask: mask, Variable: action.Argument, Item: action.Item, ModifierTarget: actor);
                CommandResult result = executor.ExecuteChild(world, transaction);
                if (!result.Succeeded)
                    return result;
                CopyImpact(battle, ref action);
            }
        }
        if (attacked && actor.Slot < 3 && command.Reactions != null)
        {
            CommandResult reaction = React(world, battle, actor, command.Reactions);
            if (!reaction.Succeeded)
                return reaction;
            AppendReaction(battle);
        }
        return CommandResult.Success;
    }

    static void CopyImpact(BattleState battle, ref BattleAction action)
    {
        var impact = new DamagePackets();
        for (int slot = 0; slot < BattleState.SlotCount; slot++)
            impact[slot] = battle.Damage[slot];
        action.Impact = impact;
    }

    /// <summary>Moves the playback cursor to the next action; an empty plan completes at once.</summary>
    static CommandResult AdvanceSequence(BattleState battle)
    {
        CommandSequence<BattleAction> playback = battle.Queue.Playback;
        if (playback.Phase is SequencePhase.Prepared or SequencePhase.Playing)
            playback.Advance();
        return CommandResult.Success;
    }

    /// <summary>
    /// Once the list has played out, the enemies learn what struck them, the queued action is
    /// complete, and an enemy's own program serves its turn.
    /// </summary>
    static CommandResult FinishSequence(BattleState battle)
    {
        BattleActionQueue queue = battle.Queue;
        CommandSequence<BattleAction> playback = queue.Playback;
        if (playback.Phase != SequencePhase.Complete || queue.Completed == queue.Running)
            return CommandResult.Success;
        BattleParticipant actor = queue.Actor;
        if (actor != null)
            for (int index = 0; index < playback.Count; index++)
            {
                BattleAction action = playback[index];
                if (action.Kind is BattleActionKind.Attack or BattleActionKind.FireAttack or BattleActionKind.Item)
                    PublishCommitted(battle, actor, in action);
            }
        queue.Completed = queue.Running;
        if (queue.Program is BattleProgram.Turn or BattleProgram.EndTurn && actor != null
            && battle.Cycle.Slot == actor.Slot)
            battle.Cycle.Completed = battle.Cycle.Requested;
        return CommandResult.Success;
    }

    /// <summary>Builds the encounter's target priority from the opponents listed with the actor.</summary>
    static CommandResult Prioritize(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant actor = arguments.Attacker;
        if (actor == null)
            return new CommandResult(false, "Invalid priority participants.");
        BattleParticipant[] opponents = arguments.Targets ?? Array.Empty<BattleParticipant>();
        Span<int> slots = stackalloc int[opponents.Length];
        for (int i = 0; i < opponents.Length; i++)
            slots[i] = opponents[i].Slot;
        battle.Priority.Requested++;
        return PrioritizeTargets(battle, actor, slots);
    }

    /// <summary>The navigation request's answer: the nearest target in the pressed direction, else the current one.</summary>
    static CommandResult NavigateTarget(BattleState battle)
    {
        TargetNavigation navigation = battle.Navigation;
        if ((uint)navigation.Current >= BattleState.SlotCount)
            return new CommandResult(false, $"Target navigation starts from slot {navigation.Current}.");
        int next = Navigate(battle, navigation.Order, navigation.Current, navigation.Direction);
        navigation.Selected = next < 0 ? navigation.Current : next;
        navigation.Completed = navigation.Requested;
        return CommandResult.Success;
    }

    /// <summary>
    /// The current party member tries to flee: the party's agility against the standing enemies'
    /// sets the chance around one half. Success ends the battle; failure ends the turn.
    /// </summary>
    static CommandResult AttemptEscape(BramezoWorld world, BattleState battle, BattleParticipant actor)
    {
        if (actor == null || (uint)actor.Slot >= 3 || !ReferenceEquals(battle[actor.Slot], actor) || !actor.Filled)
            return new CommandResult(false, "Only a party member can attempt escape.");
        int party = 0, partyCount = 0, enemies = 0, enemyCount = 0;
        for (int slot = 0; slot < BattleState.SlotCount; slot++)
        {
            BattleParticipant participant = battle[slot];
            if (!Standing(participant)) continue;
            int agility = participant.Mounted ? GearAgility(participant) : participant.Character.CombatAgility;
            if (slot < 3) { party += agility; partyCount++; } else { enemies += agility; enemyCount++; }
        }
        int chance = Math.Clamp(50 + (partyCount == 0 ? 0 : party / partyCount) - (enemyCount == 0 ? 0 : enemies / enemyCount), 5, 95);
        battle.EscapeRoll = Roll(world) % 100;
        battle.EscapeSucceeded = battle.EscapeRoll < chance;
        if (battle.EscapeSucceeded)
            battle.Phase = BattlePhase.Escaped;
        battle.Controls.Ready = false;
        battle.Cycle.Completed = battle.Cycle.Requested;
        return CommandResult.Success;
    }

    // --- The enemy script ---

    /// <summary>A decision starts from an empty plan.</summary>
    static CommandResult BeginDecision(BattleState battle)
    {
        EnemyDecisions decisions = battle.Decisions;
        decisions.Plan.Clear();
        decisions.FollowUpMask = 0;
        decisions.ReactionEndsTurn = false;
        return CommandResult.Success;
    }

    /// <summary>The enemy the running decision belongs to.</summary>
    static BattleParticipant Decider(BattleState battle)
    {
        EnemyDecisions decisions = battle.Decisions;
        int slot = decisions.Runner is { } runner ? runner.Slot
            : decisions.ReactionSlot >= 0 ? decisions.ReactionSlot
            : decisions.TurnSlot >= 0 ? decisions.TurnSlot : decisions.EndTurnSlot;
        return (uint)slot < BattleState.SlotCount ? battle[slot] : null;
    }

    /// <summary>
    /// Publishes one context row of the script's plan as drawable actions. A row holds its type,
    /// then the animation or record (byte 1), the target mask (bytes 2-3, else the current
    /// target) and the name label (byte 4). A strike approaches (on foot) and attacks; a name
    /// shows or hides; guards guard at once; the other kinds play their animation.
    /// </summary>
    static CommandResult AppendAction(BattleState battle, in CombatCommand arguments)
    {
        int row = arguments.Cursor;
        EnemyDecisions decisions = battle.Decisions;
        BattleParticipant self = Decider(battle);
        if (self == null || (uint)row >= (uint)decisions.Contexts.GetLength(0))
            return new CommandResult(false, $"Context row {row} has no deciding enemy.");
        int animation = decisions.Contexts[row, 1];
        int mask = decisions.Contexts[row, 2] | decisions.Contexts[row, 3] << 8;
        int label = decisions.Contexts[row, 4];
        int target = mask != 0 ? System.Numerics.BitOperations.TrailingZeroCount(mask) : self.CurrentTarget;
        if (mask == 0 && (uint)target < 11) mask = 1 << target;
        switch (arguments.ActionKind)
        {
            case BattleActionKind.Strike:
                if ((uint)target >= 11)
                    return new CommandResult(false, $"Enemy slot {self.Slot} strikes with no target.");
                self.CurrentTarget = target;
                if (!self.Mounted)
                    decisions.Plan.Add(new BattleAction(BattleActionKind.Approach, TargetMask: 1 << target) { Target = target });
                decisions.Plan.Add(new BattleAction(BattleActionKind.Attack, animation, animation, label,
                    TargetMask: mask) { Target = target, Label = label });
                break;
            case BattleActionKind.Announce:
                decisions.Plan.Add(new BattleAction(BattleActionKind.ShowName, Name: label) { Label = label });
                break;
            case BattleActionKind.HideName:
                decisions.Plan.Add(new BattleAction(BattleActionKind.HideName) { Label = label });
                break;
            case BattleActionKind.Guard:
                Guard(battle, self);
                break;
            case BattleActionKind.NamedGuard:
                decisions.Plan.Add(new BattleAction(BattleActionKind.ShowName, Name: label) { Label = label });
                Guard(battle, self);
                break;
            case BattleActionKind.Halt:
                break;
            case BattleActionKind.FollowUp:
                decisions.FollowUpMask |= mask;
                decisions.Plan.Add(new BattleAction(BattleActionKind.FollowUp, TargetMask: mask) { Target = Math.Max(0, target) });
                break;
            default:
                decisions.Plan.Add(new BattleAction(BattleActionKind.Animation, Animation: animation,
                    TargetMask: mask) { Target = Math.Max(0, target) });
                break;
        }
        return CommandResult.Success;
    }

    /// <summary>Whether an enemy script may aim at the slot: seated, shown, not down or blocked, and unprotected unless allowed.</summary>
    static bool ScriptTarget(BattleState battle, int slot, bool allowProtected)
    {
        BattleParticipant e = battle[slot];
        if (!e.Filled || e.HiddenState != 0) return false;
        CharacterState c = e.Character;
        if ((c.Status7c & 0xc002) != 0) return false;
        return allowProtected || (c.Status84 & 0x20) == 0;
    }

    /// <summary>
    /// The script's target: a random party member in the asked row (the deciding enemy's, another,
    /// or any), mounted only when asked; its mask goes to word Variable and it becomes the current
    /// target. With no candidate the word is 0.
    /// </summary>
    static CommandResult ChooseTarget(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant self = arguments.Attacker;
        if (self == null || self.Slot < 3)
            return new CommandResult(false, "Only an enemy's script chooses a target.");
        Span<int> candidates = stackalloc int[3];
        int count = 0;
        for (int slot = 0; slot < 3; slot++)
        {
            BattleParticipant candidate = battle[slot];
            if (!ScriptTarget(battle, slot, arguments.AllowProtected)) continue;
            if (arguments.Mounted && !candidate.Mounted) continue;
            if (arguments.TargetRow == TargetRow.Same && (candidate.Mounted || candidate.Row != self.Row)) continue;
            if (arguments.TargetRow == TargetRow.Other && (candidate.Mounted || candidate.Row == self.Row)) continue;
            candidates[count++] = slot;
        }
        EnemyMemory memory = battle.Decisions.Enemies[self.Slot - 3];
        if ((uint)arguments.Variable >= (uint)memory.Words.Length)
            return new CommandResult(false, $"Word variable {arguments.Variable} is outside the enemy's eight.");
        memory.Words[arguments.Variable] = 0;
        if (count == 0)
            return CommandResult.Success;
        int chosen = candidates[world.RandomRange(0, count - 1)];
        memory.Words[arguments.Variable] = (ushort)(1 << chosen);
        self.CurrentTarget = chosen;
        return CommandResult.Success;
    }

    /// <summary>
    /// Decides the target from word WordVariable's mask: its first slot on the party side (or,
    /// without Party, the enemy side) becomes the current target, and byte Variable takes it.
    /// </summary>
    static CommandResult ScriptedDecision(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant self = arguments.Attacker;
        if (self == null || self.Slot < 3)
            return new CommandResult(false, "Only an enemy's script decides a target.");
        EnemyMemory memory = battle.Decisions.Enemies[self.Slot - 3];
        if ((uint)arguments.WordVariable >= (uint)memory.Words.Length || (uint)arguments.Variable >= (uint)memory.Bytes.Length)
            return new CommandResult(false, "A scripted decision names a variable outside the enemy's memory.");
        int mask = memory.Words[arguments.WordVariable] & (arguments.Party ? 0x7 : 0x7F8);
        int slot = mask == 0 ? -1 : System.Numerics.BitOperations.TrailingZeroCount(mask);
        memory.Bytes[arguments.Variable] = (byte)(slot < 0 ? 0xFF : slot);
        if (slot >= 0)
            self.CurrentTarget = slot;
        return CommandResult.Success;
    }

    /// <summary>The standing enemies of type Group, as a mask in word Variable.</summary>
    static CommandResult ScriptedActor(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant self = arguments.Attacker;
        if (self == null || self.Slot < 3)
            return new CommandResult(false, "Only an enemy's script looks for an actor.");
        EnemyMemory memory = battle.Decisions.Enemies[self.Slot - 3];
        if ((uint)arguments.Variable >= (uint)memory.Words.Length)
            return new CommandResult(false, $"Word variable {arguments.Variable} is outside the enemy's eight.");
        int mask = 0;
        for (int slot = 3; slot < BattleState.SlotCount; slot++)
            if (Standing(battle[slot]) && battle[slot].EnemyType == arguments.Group)
                mask |= 1 << slot;
        memory.Words[arguments.Variable] = (ushort)mask;
        return CommandResult.Success;
    }

    /// <summary>A random party member of any row (protected ones when allowed) as the current target, its mask in word Variable.</summary>
    static CommandResult ScriptedPartyTarget(BramezoWorld world, BattleState battle, in CombatCommand arguments)
        => ChooseTarget(world, battle, arguments with { TargetRow = TargetRow.Any, Mounted = false });

    /// <summary>The script's own plan step: an attack with record Group on the current target.</summary>
    static CommandResult ScriptedPlan(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant self = arguments.Attacker;
        if (self == null || self.Slot < 3 || (uint)self.CurrentTarget >= 11)
            return new CommandResult(false, "A scripted plan step needs an enemy with a target.");
        int target = self.CurrentTarget;
        battle.Decisions.Plan.Add(new BattleAction(BattleActionKind.Attack, arguments.Group, arguments.Group,
            TargetMask: 1 << target) { Target = target });
        return CommandResult.Success;
    }

    /// <summary>Hides (WordVariable nonzero) or shows the first enemy masked in word Variable.</summary>
    static CommandResult ScriptedActionState(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant self = arguments.Attacker;
        if (self == null || self.Slot < 3)
            return new CommandResult(false, "Only an enemy's script sets an action state.");
        EnemyMemory memory = battle.Decisions.Enemies[self.Slot - 3];
        if ((uint)arguments.Variable >= (uint)memory.Words.Length)
            return new CommandResult(false, $"Word variable {arguments.Variable} is outside the enemy's eight.");
        int mask = memory.Words[arguments.Variable] & 0x7F8;
        if (mask == 0)
            return CommandResult.Success;
        return SetHidden(battle, new CombatCommand(CombatOperation.SetHidden,
            Target: battle[System.Numerics.BitOperations.TrailingZeroCount(mask)], Mask: arguments.WordVariable));
    }

    /// <summary>The deciding enemy ends its plan by returning to its place.</summary>
    static CommandResult ScriptedCommand(BattleState battle)
    {
        BattleParticipant self = Decider(battle);
        if (self == null)
            return new CommandResult(false, "A scripted command has no deciding enemy.");
        battle.Decisions.Plan.Add(new BattleAction(BattleActionKind.Return) { Home = self.Home, Target = self.Slot });
        return CommandResult.Success;
    }

    /// <summary>Hides the target (Mask nonzero) or shows it again.</summary>
    static CommandResult SetHidden(BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant target = arguments.Target;
        if (target == null || !ReferenceEquals(battle[target.Slot], target) || !target.Filled)
            return new CommandResult(false, "Invalid combat participant.");
        target.Hidden = arguments.Mask != 0;
        return CommandResult.Success;
    }

    // --- Results ---

    /// <summary>
    /// The won battle's Exp and gold from every defeated enemy; each standing party member earns
    /// the whole Exp, physical and Ether alike.
    /// </summary>
    static CommandResult AwardResults(BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        uint exp = 0, gold = 0;
        int enemies = 0;
        for (int slot = 3; slot < BattleState.SlotCount; slot++)
        {
            BattleParticipant enemy = battle[slot];
            if (!enemy.Filled || enemy.RewardExcluded || (battle.DefeatedMask & (1 << slot)) == 0)
                continue;
            exp += enemy.ExpReward;
            gold += enemy.GoldReward;
            enemies |= 1 << slot;
        }
        rewards.Exp = rewards.AdjustedExp = rewards.ActiveShare = exp;
        rewards.Gold = gold;
        rewards.EnemyMask = enemies;
        rewards.Survivors = 0;
        for (int slot = 0; slot < 3; slot++)
        {
            BattleParticipant member = battle[slot];
            if (!member.Filled || (uint)member.Character.Id >= (uint)rewards.Gains.Length)
                continue;
            bool eligible = Standing(member);
            if (eligible) rewards.Survivors++;
            rewards.Gains[member.Character.Id] = new ExperienceAward
            {
                Physical = eligible ? exp : 0,
                Ether = eligible ? exp : 0,
                Eligible = eligible,
            };
        }
        rewards.Ready = true;
        return CommandResult.Success;
    }

    /// <summary>The won gold joins the purse.</summary>
    static CommandResult CommitRewardGold(BramezoWorld world, BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        if (!rewards.GoldCommitted)
        {
            world.Gold = (uint)Math.Min(9_999_999L, (long)world.Gold + rewards.Gold);
            rewards.GoldCommitted = true;
        }
        rewards.GoldAfter = world.Gold;
        return CommandResult.Success;
    }

    /// <summary>
    /// Each earning member's Exp is added, and every threshold it passes is a level: physical
    /// levels raise HP, attack, defence, hit and evasion, Ether levels Ether, Ether defence and
    /// Ether points, by the member's growth below or above level 50.
    /// </summary>
    static CommandResult ApplyLevels(BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        for (int slot = 0; slot < 3; slot++)
        {
            BattleParticipant member = battle[slot];
            if (!member.Filled) continue;
            CharacterState c = member.Character;
            if ((uint)c.Id >= (uint)rewards.Gains.Length || !rewards.Gains[c.Id].Eligible) continue;
            ExperienceAward award = rewards.Gains[c.Id];
            GrowthProfile profile = (uint)c.Id < (uint)rewards.GrowthProfiles.Length ? rewards.GrowthProfiles[c.Id] : null;
            ref BattleGrowthDelta growth = ref rewards.Growth[c.Id];
            c.PhysicalExp += award.Physical;
            c.EtherExp += award.Ether;
            while (c.Level < 99 && c.Level < rewards.Thresholds.Length && c.PhysicalExp >= (uint)rewards.Thresholds[c.Level])
            {
                GrowthTargets step = c.Level < 50 ? profile?.Below ?? default : profile?.Above ?? default;
                c.Level++;
                c.MaxHp += step.MaxHp; c.Attack += step.Attack; c.Defence += step.Defence;
                c.Hit += step.Hit; c.Evade += step.Evade;
                growth.MaxHp += step.MaxHp; growth.Attack += step.Attack; growth.Defence += step.Defence;
                growth.Hit += step.Hit; growth.Evade += step.Evade;
                growth.PhysicalLevels++;
            }
            while (c.EtherLevel < 99 && c.EtherLevel < rewards.Thresholds.Length && c.EtherExp >= (uint)rewards.Thresholds[c.EtherLevel])
            {
                GrowthTargets step = c.EtherLevel < 50 ? profile?.Below ?? default : profile?.Above ?? default;
                c.EtherLevel++;
                c.MaxEp += step.MaxEp; c.Ether += step.Ether; c.EtherDefence += step.EtherDefence;
                growth.MaxEp += step.MaxEp; growth.Ether += step.Ether; growth.EtherDefence += step.EtherDefence;
                growth.EtherLevels++;
            }
        }
        rewards.LevelsApplied = true;
        return CommandResult.Success;
    }

    /// <summary>A member's AP per turn: three, plus one for every AP threshold its level has reached.</summary>
    static CommandResult ApplyApLevels(BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        for (int slot = 0; slot < 3; slot++)
        {
            BattleParticipant member = battle[slot];
            if (!member.Filled) continue;
            CharacterState c = member.Character;
            if ((uint)c.Id >= (uint)rewards.ApThresholds.Length) continue;
            int ap = 3;
            foreach (int threshold in rewards.ApThresholds[c.Id])
                if (threshold != 0 && c.Level >= threshold) ap++;
            c.ApPerTurn = Math.Max(c.ApPerTurn, ap);
        }
        rewards.ApLevelsApplied = true;
        return CommandResult.Success;
    }

    /// <summary>
    /// Deathblows whose proficiency requirements a member has fully met are learned, each with a
    /// notice; rows 7 and up need advanced Deathblows.
    /// </summary>
    static CommandResult ApplyUnlocks(BramezoWorld world, BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        for (int slot = 0; slot < 3; slot++)
        {
            BattleParticipant member = battle[slot];
            if (!member.Filled) continue;
            CharacterState c = member.Character;
            if ((uint)c.Id >= (uint)rewards.UnlockProfiles.Length || rewards.UnlockProfiles[c.Id] is not { } profile
                || !profile.Routines.Primary)
                continue;
            var notice = new UnlockNotice();
            for (int row = 0; row < profile.Primary.Length; row++)
            {
                if (AbilityRules.Learned(c.Abilities0, row)) continue;
                if (AbilityRules.Progress(c.Proficiency, profile.Primary[row], row, world.AdvancedDeathblows) < 100) continue;
                c.Abilities0 |= 0x8000 >> row;
                rewards.Notices.Add(new AbilityNotice(slot, 0, row, c.Id));
                notice.Physical++;
            }
            rewards.Unlocks[slot] = notice;
        }
        rewards.UnlocksApplied = true;
        return CommandResult.Success;
    }

    /// <summary>Each defeated enemy's drops, each landing on a roll under its chance.</summary>
    static CommandResult RollDrops(BramezoWorld world, BattleState battle)
    {
        BattleRewards rewards = battle.Rewards;
        rewards.Items.Clear();
        for (int slot = 3; slot < BattleState.SlotCount; slot++)
        {
            BattleParticipant enemy = battle[slot];
            if (!enemy.Filled || (battle.DefeatedMask & (1 << slot)) == 0)
                continue;
            foreach (EnemyDrop drop in (ReadOnlySpan<EnemyDrop>)[enemy.PrimaryDrop, enemy.SecondaryDrop])
            {
                if (drop.Item <= 0 || drop.Chance <= 0) continue;
                rewards.DropRoll = Roll(world) % 100;
                if (rewards.DropRoll < drop.Chance)
                    rewards.Items.Add(new RewardItem(drop.Class, drop.Item, 1));
            }
        }
        rewards.DropsReady = true;
        return CommandResult.Success;
    }

    /// <summary>The dropped items go to the inventory, in the categories the result tables name.</summary>
    static CommandResult DeliverResults(BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        BattleRewards rewards = battle.Rewards;
        if (rewards.Delivered)
            return CommandResult.Success;
        int[] categories = arguments.Categories ?? Array.Empty<int>();
        foreach (RewardItem item in rewards.Items)
        {
            // A drop's class picks the inventory category through the result tables' list.
            int category = (uint)item.Category < (uint)categories.Length ? categories[item.Category] : item.Category;
            if ((uint)category < (uint)world.Inventory.Categories.Length)
                world.Inventory.Add(category, item.Item, item.Quantity);
        }
        rewards.Delivered = true;
        return CommandResult.Success;
    }
}
