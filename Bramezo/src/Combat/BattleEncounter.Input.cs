using System;
using CalnoDex.Combat;

namespace Bramezo.Combat
{
    public sealed partial class BattleEncounter
    {
        /// <summary>
        /// One action-page input of the given cost (1, 2 or 3 AP) against a target. A mounted
        /// actor runs its Gear command. On foot the input takes the basic chain's record for its
        /// position and cost; a three-cost input that completes a learned, installed Deathblow
        /// pattern takes the Deathblow's record instead. After the first input every later one
        /// stays on the same target, and the first uncommitted input joins the target's row.
        /// </summary>
        private bool Attack(int cost, int target)
        {
            BattleParticipant actor = State[State.Cycle.Slot];
            if (actor.Mounted) return GearAttack(actor, cost, target);
            if (cost is < 1 or > 3 || !IsPlayerTarget(target) || State.RemainingAp < cost
                || (State.InputCount != 0 && target != State.SelectedTarget)
                || (uint)State.Chain >= 8)
                return false;
            int slot = actor.Slot;
            BattlePlayerAttack input = _playerAttacks[slot, 0, State.Chain, cost - 1];
            int record = input.DamageRecord, animation = input.Animation;
            // The input's code joins the pattern before the Deathblow rows are searched.
            if (State.InputCount < State.InputCodes.Length)
                State.InputCodes[State.InputCount] = FootDeathblowPatterns.InputCode(cost);
            State.InputCount++;
            int row = FootDeathblowRow(actor, cost);
            if (row >= 0 && FootDeathblowInstalled(slot, row))
            {
                BattleFootDeathblow deathblow = _footDeathblows[slot][row];
                record = deathblow.DamageRecord;
                animation = deathblow.Animation;
                State.DeathblowsTriggered++;
            }
            State.RemainingAp -= input.ActionPoints > 0 ? input.ActionPoints : cost;
            // The chain entry names the next input's position; past the eighth the turn ends.
            State.Chain = input.NextChain;
            State.SelectedTarget = target;
            actor.CurrentTarget = target;
            State.PlayerHitMask = 1 << target;
            State.Controls.TargetMask = 0;
            State.Controls.CameraActor = actor.Slot; State.Controls.CameraTarget = target;
            if (!State.FormationCommitted)
            {
                if (JoinsTargetRow(actor))
                {
                    CommandResult moved = State.MoveRow(slot, target);
                    if (!moved.Succeeded) throw new InvalidOperationException(moved.Error);
                }
                State.FormationCommitted = true;
            }
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack, record, animation, TargetMask: 1 << target)
            {
                Target = target,
            });
            var queue = State.Queue;
            queue.ExpectedActor = actor;
            queue.ExpectedProgram = BattleProgram.PlayerAttack; queue.Requested++;
            return true;
        }

        /// <summary>
        /// An automatic party turn: the rules choose the command, then an attack queues one input
        /// of the chosen cost, an Ether pays and queues the chosen technique, and kind 4 calls the
        /// Gear. A guard has already ended the turn.
        /// </summary>
        private CommandResult AutomaticTurn()
        {
            TurnCycle cycle = State.Cycle;
            BattleParticipant actor = State[cycle.Slot];
            State.Controls.TurnSeen = cycle.Requested;
            State.Records.BeginCommandPhase();
            CommandResult result = Commands.ExecuteImmediate(World,
                new CombatCommand(CombatOperation.ChooseAutomaticCommand, Attacker: actor));
            if (!result.Succeeded) return result;
            AutomaticCommand choice = State.Controls.Automatic;
            if (choice.Guarded) return CommandResult.Success;
            int target = choice.Target;
            var queue = State.Queue;
            switch (choice.Kind)
            {
                case 1:
                {
                    int cost = choice.Ability + 1;
                    int record, animation;
                    if (actor.Mounted)
                    {
                        if (_gearAttacks[actor.Slot] is not { } commands || (uint)choice.Ability >= (uint)commands.Length)
                            return new CommandResult(false, $"Slot {actor.Slot}'s automatic Gear attack {choice.Ability} has no command.");
                        record = commands[choice.Ability].DamageRecord;
                        animation = GearAnimation(actor, record, commands[choice.Ability].Animation, target);
                    }
                    else
                    {
                        BattlePlayerAttack input = _playerAttacks[actor.Slot, 0, 0, cost - 1];
                        record = input.DamageRecord;
                        animation = input.Animation;
                        State.PlayerPlan.Add(new BattleAction(BattleActionKind.Approach, TargetMask: 1 << target) { Target = target });
                    }
                    State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack, record, animation, TargetMask: 1 << target) { Target = target });
                    queue.ExpectedActor = actor;
                    queue.ExpectedProgram = BattleProgram.PlayerAttack; queue.Requested++;
                    return CommandResult.Success;
                }
                case 2:
                {
                    ReadOnlySpan<BattleTechnique?> techniques = TechniquesFor(actor);
                    if ((uint)choice.Ability >= (uint)techniques.Length || techniques[choice.Ability] is not { } technique)
                        return new CommandResult(false, $"Slot {actor.Slot}'s automatic Ether {choice.Ability} has no technique.");
                    result = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.PayAutomaticEther,
                        Attacker: actor, Power: technique.Cost));
                    if (!result.Succeeded || choice.Guarded) return result;
                    int mask = State.AbilityTargets.Scope(State, technique.Descriptor, target);
                    State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack, technique.Record, technique.Animation,
                        TargetMask: mask != 0 ? mask : 1 << target) { Target = target });
                    queue.ExpectedActor = actor;
                    queue.ExpectedProgram = BattleProgram.PlayerTechnique; queue.Requested++;
                    return CommandResult.Success;
                }
                case 4:
                    // Only a member on foot with a Gear calls it; any other ends its turn idle.
                    if (!actor.Mounted && actor.Character.Gear.Id >= 0)
                        return CallGear(actor);
                    cycle.Completed = cycle.Requested;
                    return CommandResult.Success;
                default:
                    cycle.Completed = cycle.Requested;
                    return CommandResult.Success;
            }
        }

        /// <summary>
        /// Commits the queued combination against the selected target: the remaining budget goes
        /// back to the stock, the actor approaches, and each queued Deathblow is one attack.
        /// </summary>
        private bool CommitCombo()
        {
            BattleSelection selection = State.Selection;
            BattleComboSelection combo = State.ComboSelection;
            BattleParticipant actor = State[State.Cycle.Slot];
            int target = selection.Target;
            if (combo.Count == 0 || (uint)target >= 11 || _footDeathblows[actor.Slot] is not { } deathblows)
                return false;
            combo.Commit(actor.Character);
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Approach, TargetMask: 1 << target) { Target = target });
            foreach (int row in combo.Queued)
            {
                if ((uint)row >= (uint)deathblows.Length) continue;
                State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack, deathblows[row].DamageRecord,
                    deathblows[row].Animation, TargetMask: 1 << target) { Target = target });
            }
            State.Combo = true;
            State.RemainingAp = 0;
            State.SelectedTarget = target;
            actor.CurrentTarget = target;
            State.PlayerHitMask = 1 << target;
            selection.CommittedMask = 1 << target;
            selection.Stage = BattleSelectionStage.Committed;
            selection.Revision++;
            State.Controls.TargetMask = 0;
            var queue = State.Queue;
            queue.ExpectedActor = actor;
            queue.ExpectedProgram = BattleProgram.PlayerCombo; queue.Requested++;
            return true;
        }

        /// <summary>
        /// A press on an open list or targeting page. Directions are right, down, left and up (as
        /// on the ring); circle or triangle confirms, cross cancels, and square ends a combination.
        /// </summary>
        private bool SetSelectionButtons(int edge)
        {
            int direction = (edge & 0x2000) != 0 ? 0 : (edge & 0x4000) != 0 ? 1
                : (edge & 0x8000) != 0 ? 2 : (edge & 0x1000) != 0 ? 3 : -1;
            bool confirm = direction < 0 && (edge & 0x00a0) != 0;
            bool cancel = direction < 0 && (edge & 0x0040) != 0 && (edge & 0x0020) == 0;
            bool end = direction < 0 && (edge & 0x0010) != 0 && (edge & 0x00e0) == 0;
            BattleSelection selection = State.Selection;
            switch (selection.Kind)
            {
                case BattleSelectionKind.Combo:
                    return ComboSelectionButtons(direction, confirm, cancel, end);
                case BattleSelectionKind.SpecialOptions:
                    return selection.Stage == BattleSelectionStage.List
                        ? SpecialOptionListButtons(direction, confirm, cancel)
                        : TargetingButtons(direction, confirm, cancel, CommitSpecialOption);
                case BattleSelectionKind.Items:
                    return selection.Stage == BattleSelectionStage.List
                        ? ListButtons(direction, confirm, cancel, 48, 16, ItemChosen)
                        : TargetingButtons(direction, confirm, cancel, CommitItem);
                case BattleSelectionKind.Techniques:
                    return selection.Stage == BattleSelectionStage.List
                        ? ListButtons(direction, confirm, cancel, 16, 12, TechniqueChosen)
                        : TargetingButtons(direction, confirm, cancel, CommitTechnique);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A two-column list of <paramref name="places"/> places, <paramref name="shown"/> of
        /// them on screen: right and left change column, down and up change row and scroll at
        /// the edges. Confirm passes the place to <paramref name="chosen"/>; cancel returns to
        /// the command ring.
        /// </summary>
        private bool ListButtons(int direction, bool confirm, bool cancel, int places, int shown, Func<int, bool> chosen)
        {
            BattleSelection selection = State.Selection;
            int rows = places / 2, visible = shown / 2;
            switch (direction)
            {
                case 0:
                    if ((selection.Cursor & 1) != 0) return false;
                    selection.Cursor++;
                    break;
                case 2:
                    if ((selection.Cursor & 1) == 0) return false;
                    selection.Cursor--;
                    break;
                case 1:
                    if (selection.Cursor + 2 < shown) selection.Cursor += 2;
                    else if (selection.Scroll + visible < rows) selection.Scroll++;
                    else return false;
                    break;
                case 3:
                    if (selection.Cursor >= 2) selection.Cursor -= 2;
                    else if (selection.Scroll > 0) selection.Scroll--;
                    else return false;
                    break;
                default:
                    if (cancel)
                    {
                        selection.Stage = BattleSelectionStage.Idle;
                        State.Controls.Ready = true;
                        selection.Revision++;
                        return true;
                    }
                    return confirm && chosen(2 * selection.Scroll + selection.Cursor);
            }
            selection.Revision++;
            return true;
        }

        /// <summary>
        /// The targeting page: a direction moves the cursor among the ability's targets, confirm
        /// commits the ability's scope around the cursor, cancel returns to the list.
        /// </summary>
        private bool TargetingButtons(int direction, bool confirm, bool cancel, Func<int, bool> commit)
        {
            BattleSelection selection = State.Selection;
            if (cancel)
            {
                selection.Stage = BattleSelectionStage.List;
                selection.Revision++;
                return true;
            }
            if (direction >= 0)
            {
                int landed = NavigateAbilityTarget(selection.Target, direction);
                // Only a landing inside the candidates moves the cursor.
                if ((uint)landed >= 11 || (State.AbilityTargets.Mask & (1 << landed)) == 0
                    || landed == selection.Target)
                    return false;
                selection.Target = landed;
                selection.Revision++;
                State.Controls.CameraActor = -1; State.Controls.CameraTarget = selection.Target;
                State.Controls.TargetMask = 1 << selection.Target;
                return true;
            }
            if (!confirm || (uint)selection.Target >= 11) return false;
            return commit(State.AbilityTargets.Scope(State, selection.Descriptor, selection.Target));
        }

        /// <summary>An item place confirmed: a carried, supported item opens its targeting page.</summary>
        private bool ItemChosen(int place)
        {
            if ((uint)place >= (uint)State.Items.Order.Length) return false;
            int item = State.Items.Order[place];
            if (item <= 0 || !State.Items.Presentable[place] || !ItemDefinition(item).Supported) return false;
            BattleItem definition = ItemDefinition(item);
            CommandResult result = Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.SelectAbilityTargets, Attacker: State[State.Cycle.Slot], Mask: definition.Descriptor & 0xF003));
            if (!result.Succeeded) return false;
            return OpenTargets(item, definition.Descriptor & 0xF003);
        }

        /// <summary>A technique place confirmed: an available technique opens its targeting page.</summary>
        private bool TechniqueChosen(int place)
        {
            if (!TechniqueAvailable(place) || Techniques[place] is not { } technique) return false;
            CommandResult result = Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.SelectAbilityTargets, Attacker: State[State.Cycle.Slot], Mask: technique.Descriptor));
            if (!result.Succeeded) return false;
            return OpenTargets(place, technique.Descriptor);
        }

        private bool OpenTargets(int chosen, int descriptor)
        {
            BattleSelection selection = State.Selection;
            selection.Technique = chosen;
            selection.Descriptor = descriptor;
            selection.Target = State.AbilityTargets.Default;
            // With no default target the list stays open.
            if (selection.Target < 0) return false;
            selection.Stage = BattleSelectionStage.Targeting;
            selection.Revision++;
            State.Controls.CameraActor = -1; State.Controls.CameraTarget = selection.Target;
            State.Controls.TargetMask = 1 << selection.Target;
            return true;
        }

        /// <summary>Queues the chosen item on the committed targets; it takes the rest of the turn.</summary>
        private bool CommitItem(int mask)
        {
            BattleSelection selection = State.Selection;
            int item = selection.Technique;
            BattleItem definition = ItemDefinition(item);
            if (mask == 0 || World.Inventory.Quantity(item) <= 0) return false;
            BattleParticipant actor = State[State.Cycle.Slot];
            State.RemainingAp = 0;
            State.Items.Item = item;
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Item, Animation: definition.Effect,
                Argument: item, TargetMask: mask) { Target = selection.Target, Item = definition });
            return Committed(actor, mask, BattleProgram.PlayerItem);
        }

        /// <summary>Queues the chosen technique on the committed targets; its Ether is paid now.</summary>
        private bool CommitTechnique(int mask)
        {
            BattleSelection selection = State.Selection;
            BattleParticipant actor = State[State.Cycle.Slot];
            if (mask == 0 || !TechniqueAvailable(selection.Technique) || Techniques[selection.Technique] is not { } technique)
                return false;
            actor.Character.Ep -= technique.Cost;
            State.RemainingAp = 0;
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack, technique.Record, technique.Animation,
                TargetMask: mask) { Target = selection.Target });
            return Committed(actor, mask, BattleProgram.PlayerTechnique);
        }

        private bool Committed(BattleParticipant actor, int mask, BattleProgram program)
        {
            BattleSelection selection = State.Selection;
            selection.CommittedMask = mask;
            selection.Stage = BattleSelectionStage.Committed;
            selection.Revision++;
            State.SelectedTarget = selection.Target;
            actor.CurrentTarget = selection.Target;
            State.Controls.TargetMask = 0;
            var queue = State.Queue;
            queue.ExpectedActor = actor;
            queue.ExpectedProgram = program; queue.Requested++;
            return true;
        }
    }
}
