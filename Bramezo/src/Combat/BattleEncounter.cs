using System;
using System.Collections.Generic;
using System.Text.Json;
using CalnoDex.Combat;
using Bramezo.Battle;
using Bramezo.Disc;

namespace Bramezo.Combat
{
    /// <summary>
    /// One installed, retirable encounter and the state supplied to all of its actors (8008a9c0,
    /// 801e5004, 801f3660, and 801f3b34). Command tables live on the disc; choose concrete
    /// records with the real menu, decision, and AI paths.
    /// </summary>
    public sealed partial class BattleEncounter
    {
        /// <summary>
        /// The place word's metadata byte 4 is exactly Ghidra's HandleFieldCombat result variable
        /// (DAT_008008b8). The literal opcode-table values 0..8 prove byte-zero is the low selector
        /// and therefore unreachable from that real input.
        /// </summary>
        public const int FieldResultVariable = 70;

        private readonly int[] _gearMapping;
        /// <summary>
        /// Indexed by program row and slot, with rows 0..2 being Turn, Reaction and EndTurn as
        /// mapped in Decide.
        /// </summary>
        private readonly Func<BramezoWorld, CommandResult>[,] _decisions;
        private readonly BattleMenuRoute[,] _menuRoutes;
        // Original current-menu rows, outer menu -> queued command id -> final routing menu id.
        private readonly int[][][] _menuMappings;
        private readonly int[] _rewardCategories;
        private readonly BattleItem[] _items;
        private readonly BattlePlayerAttack[,,,] _playerAttacks;
        private readonly BattleGearAttack[][] _gearAttacks;
        /// <summary>
        /// Per player slot, the three foot-recipient animations that GearAnimation indexes.
        /// </summary>
        private readonly int[][] _gearFootAnimations;
        private readonly BattleFootDeathblow[][] _footDeathblows;
        private readonly FootDeathblowPatterns _footPatterns;
        private readonly BattleTechnique?[][][] _techniques;
        private readonly GearSpecialOption?[][] _specialOptions;
        private readonly CombatCommand[] _calculate;
        private readonly Func<BramezoWorld, CommandResult>[] _reactions;
        private readonly BattleParticipant[][] _opponents;

        /// <summary>Disc directory holding the battle event packages.</summary>
        public const int EventDirectory = 32;

        private bool _mounting;
        // Original former slot at 801ed45c during 801ecf50's boarding draw gate.
        private int _boardingSlot = -1;

        /// <summary>The original former slot held until its boarding visual is complete.</summary>
        public int BoardingSlot { get { return _boardingSlot; } }
        /// <summary>The live 801ecf50 check: can the current former slot draw 801f12dc's frame?</summary>
        public Func<int, bool> BoardingDrawing { get; set; }

        /// <summary>
        /// Only one boarding can be pending at a time. It is recorded in _boardingSlot until
        /// FinishBoarding clears it.
        /// </summary>
        private CommandResult CallGear(BattleParticipant actor)
        {
            // Command 52 owns the atomic table edit (801f3b34, 801f1384). Its shared slot at
            // 801ed45c makes a second book call refuse before either poll can change either table.
            if (_boardingSlot >= 0)
            {
                return new CommandResult(false, $"800826cc: slot {actor.Slot} calls its Gear while slot {_boardingSlot}'s call is still drawing.");
            }
            CommandResult result = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.PrepareBoarding, Attacker: actor));
            if (!result.Succeeded) { return result; }
            // Clearing Ready and recording the slot block further menu input, and PlayerCanAct
            // stays false while the slot is held.
            State.Controls.Ready = false;
            _boardingSlot = actor.Slot;
            return CommandResult.Success;
        }

        /// <summary>
        /// This returns false and keeps the slot while the drawing callback reports the visual
        /// unfinished. With no callback set, boarding finishes on the first call.
        /// </summary>
        private bool FinishBoarding()
        {
            // Command 52's supervisor (8008a9c0, 80083230, 800848a8, 801ecf50).
            int finished = _boardingSlot;
            if (BoardingDrawing is { } drawing && !drawing(finished))
            {
                return false;
            }
            // The slot is released before the state and field records are updated, so PlayerCanAct
            // and any new call already see boarding as finished.
            _boardingSlot = -1;
            State.Boarded(finished);
            MountInField(World, State[finished].Character);
            // Calling the Gear ends the actor's turn.
            State.Cycle.Completed = State.Cycle.Requested;
            return true;
        }

        /// <summary>
        /// Commit an already-applied boarding edit. In the original boarding path, active HUD
        /// field-escort characters are synchronized with the live encounter's field records.
        /// </summary>
        public static void MountInField(BramezoWorld world, CharacterState character)
        {
            // This synchronization belongs to field Gear possession. A guest-Gear formation swaps
            // live records already owned by the main save and fills slot 0 with the guest; copying
            // that guest state back into field slot 0 would silently discharge the field member's Gear.
            if (world.GearBodyByte != 0)
                return;
            // Only the first three field party records are checked. Only the exact record instance
            // is marked mounted, not a different record with equal contents.
            for (int slot = 0; slot < 3; slot++)
            {
                CharacterState fieldMember = world.PartyRecord(slot);
                if (fieldMember != null && ReferenceEquals(fieldMember, character))
                {
                    fieldMember.Mounted = true;
                }
            }
        }

        /// <summary>Select the book's call command and begin its equipment mutation.</summary>
        public bool CallGear()
        {
            // Once the formation is committed, the Gear can no longer be called this turn.
            if (!PlayerCanAct || !State.Controls.Ready || !State.Controls.GearCommand
                    || State.FormationCommitted)
            {
                return false;
            }
            BattleParticipant actor = State[State.Cycle.Slot];
            // An actor that is already mounted, or has a negative Gear id, has nothing to call.
            if (actor.Mounted || actor.Character.Gear.Id < 0)
            {
                return false;
            }
            CommandResult result = CallGear(actor);
            if (!result.Succeeded)
            {
                // The guards above have already passed, so a refusal from the command is raised
                // instead of returned as false.
                throw new InvalidOperationException(result.Error);
            }
            return true;
        }

        /// <summary>Raw outcome contributed through field control method `0xf`.</summary>
        public BattleExit Exit { get { return (BattleExit)State.Rewards.ExitMode; } }

        /// <summary>The release-side victory/escape/reset offsets this encounter reaches.</summary>
        public BattleEndAnimation EndAnimation { get { return SelectEndAnimation(State); } }

        /// <summary>The 801e5004 three-way original selector: result commands before offsets.</summary>
        public static BattleEndAnimation SelectEndAnimation(BattleState state)
        {
            // A script that skips end animations overrides every exit. Otherwise only victory and
            // escape have end animations.
            return state.Script is { SkipEndAnimations: true } ? BattleEndAnimation.None
                : (BattleExit)state.Rewards.ExitMode switch
                {
                    BattleExit.Victory => BattleEndAnimation.Victory,
                    BattleExit.Escape => BattleEndAnimation.Escape,
                    _ => BattleEndAnimation.None,
                };
        }

        /// <summary>Cache a completed original result between battle 801e6988 and field 801e5214.</summary>
        public bool AdvanceClosing()
        {
            // Once another battle has replaced this one in the world, closing no longer advances.
            return ReferenceEquals(World.Battle, State) && AdvanceClosing(State);
        }

        /// <summary>The owner-free Run-11 battle script closing rewrite against any field script.</summary>
        public static bool AdvanceClosing(BattleState State)
        {
            // True only once the exit mode is fixed and any event closing run has ended. False
            // asks the caller to try again on a later frame.
            if (State.Cycle.Stage != TurnStage.Finished)
            {
                return false;
            }
            // A script state without an installed event is treated as no event at all.
            BattleCinematicState Script = State.Script is { EventInstalled: true } value ? value : null;
            BattleRewards rewards = State.Rewards;
            bool scriptedDefeat = Script is { ScriptedDefeat: true };
            // A null closing state takes the default arm, which fixes the outcome. A closing run
            // started there passes through Running to Finished on later calls.
            switch (Script?.Closing)
            {
                case BattleClosing.Running:
                    // Original 800abca4 clears 801edb58 after each event poll (8002b9f8 returns
                    // busy only while invocation 1 is outstanding). The field crosspatch then waits
                    // for that command bit without normally redispatching the program (80024bf4).
                    if (!Script.CombatActive)
                    {
                        return false;
                    }
                    // The closing run has handed combat back, so the closing is done and the
                    // rewards path continues below.
                    Script.Closing = BattleClosing.Finished;
                    break;
                case BattleClosing.Finished:
                    break;
                default:
                    if (State.Phase == BattlePhase.Defeat && scriptedDefeat)
                    {
                        // Released script.overlay packages 24 and 26 executed 0x808 BATTLE_ISCOMPLETE
                        // with comparison value 1. Only the recorded sweep uses byte cond 93; ordinary
                        // combat defeat remains honestly unresolved by the open byte predicate.
                        rewards.ResultCode = 1;
                    }
                    // Only victory, escape and defeat can finish an encounter. Defeat becomes
                    // ScriptedDefeat only when the installed event marked it as scripted.
                    rewards.ExitMode = State.Phase switch
                    {
                        BattlePhase.Victory => (byte)BattleExit.Victory,
                        BattlePhase.Escaped => (byte)BattleExit.Escape,
                        BattlePhase.Defeat => (byte)(scriptedDefeat ? BattleExit.ScriptedDefeat : BattleExit.GameOver),
                        _ => throw new InvalidOperationException("A finished encounter has no outcome."),
                    };
                    // Without an event the outcome is final at once, and Cancelled is never set.
                    if (Script == null)
                    {
                        return true;
                    }
                    var exit = (BattleExit)rewards.ExitMode;
                    if (exit == BattleExit.Victory || exit == BattleExit.ScriptedDefeat)
                    {
                        // The closing run starts only when the script halted combat itself or no
                        // end was requested. An event that asked for the end skips it.
                        if (Script.HaltedByScript || !Script.EndRequested)
                        {
                            // 800abca4/8002b6b8/80024c4c package 24-or-26 descriptor two:
                            // original winner 255 and one victory/cleared bit per party slot.
                            Script.Variables[0] = 255;
                            for (int slot = 0; slot < 3; slot++)
                            {
                                BattleParticipant member = State[slot];
                                // Only bit 0x8000 of the character's and Gear's combined status
                                // word is kept, and empty slots store 0. Because the variable is a
                                // short, a set bit reads as -32768.
                                Script.Variables[16 + slot] = member.Filled
                                    ? (short)((member.Character.Status7c | member.Character.Gear.Status7c) & 0x8000)
                                    : (short)0;
                            }
                            // Returning false makes a later call find Running and wait for the run
                            // to hand combat back.
                            Script.BeginClosingRun();
                            return false;
                        }
                    }
                    Script.Closing = BattleClosing.Finished;
                    break;
            }
            // A requested end cancels rewards on every event path that reaches here, victory
            // included. FinalizeResults then accepts a cancelled victory without delivery.
            if (Script?.EndRequested == true)
            {
                // Battle command 2 does not expose HandleBattleResult; its native request aborts
                // the fresh reward path. Only an interpreter-owned command 6 cancellation does.
                rewards.Cancelled = true;
            }
            return true;
        }

        /// <summary>Target menu 7; confirmation opens ordered ability selection, cancellation returns.</summary>
        public bool OpenCombo()
        {
            if (!PlayerCanAct || !State.Controls.Ready || !State.Controls.ComboCommand
                || State.Selection.Stage != BattleSelectionStage.Idle || State.FormationCommitted)
            {
                return false;
            }
            var actor = State[State.Cycle.Slot];
            // CurrentTarget must be a battle slot in 0..10, and bit 0x400 of the command table
            // disables combinations. All seven foot records must be present, which also means the
            // actor is on foot.
            if (actor.Mounted || (uint)actor.CurrentTarget >= 11 || (actor.CommandTable & 0x400) != 0
                || FootDeathblows.Length != 7)
            {
                return false;
            }
            State.ComboSelection.Open(actor.Character, FootDeathblows);
            var selection = State.Selection;
            selection.Kind = BattleSelectionKind.Combo;
            selection.Stage = BattleSelectionStage.List;
            // These opening values match the item, technique and special-option pages.
            selection.Cursor = selection.Scroll = selection.Counter = 0;
            selection.Pointer = 4;
            selection.Target = -1;
            selection.Revision++;
            State.Controls.Ready = false;
            return true;
        }

        private bool ComboSelectionButtons(int direction, bool confirm, bool cancel, bool end)
        {
            var selection = State.Selection;
            var controls = State.Controls;
            var combo = State.ComboSelection;
            var actor = State[State.Cycle.Slot];
            if (!ReferenceEquals(combo.Character, actor.Character) || actor.Mounted)
            {
                return false;
            }
            if (selection.Stage == BattleSelectionStage.List)
            {
                if (direction >= 0)
                {
                    // Directions 0 and 1 move forward by one and two entries, and 2 and 3 move
                    // back by one and two. From entry 6, direction 1 gives 8 and is refused, since
                    // entries run 0..7.
                    int delta = direction switch { 0 => 1, 1 => 2, 2 => -1, _ => -2 };
                    int next = selection.Cursor + delta;
                    if ((uint)next > 7) return false;
                    selection.Cursor = next; selection.Revision++;
                    return true;
                }
                // Entry 7 is the finish entry, and the end press jumps straight to it.
                if (end) { selection.Cursor = 7; selection.Revision++; return true; }
                if (cancel)
                {
                    // Cancel first removes the last appended ability. It leaves the list only when
                    // there is nothing left to undo.
                    if (combo.Undo()) { selection.Revision++; return true; }
                    return CancelCombo();
                }
                if (!confirm) return false;
                if (selection.Cursor != 7)
                {
                    if (!combo.Append(selection.Cursor)) return false;
                    selection.Revision++; return true;
                }
                // Finishing an empty combination leaves the page the same way a cancel would.
                if (combo.Count == 0) return CancelCombo();
                // The targeting command receives 0x1000 for a combination, and the same value is
                // kept on the selection.
                var result = Commands.ExecuteImmediate(World, new CombatCommand(
                    CombatOperation.SelectAbilityTargets, Attacker: actor, Mask: 0x1000));
                if (!result.Succeeded) throw new InvalidOperationException(result.Error);
                selection.Descriptor = 0x1000;
                selection.Target = State.AbilityTargets.Default;
                // With no default target the list stays open.
                if (selection.Target < 0) return false;
                selection.Stage = BattleSelectionStage.Targeting;
                selection.Revision++;
            }
            else if (selection.Stage == BattleSelectionStage.Targeting)
            {
                if (cancel) { selection.Stage = BattleSelectionStage.List; selection.Revision++; return true; }
                if (direction >= 0)
                {
                    int landed = NavigateAbilityTarget(selection.Target, direction);
                    // The navigation result is taken only when it lands inside the ability's
                    // target mask. Otherwise the previous target stays.
                    if ((uint)landed < 11 && (State.AbilityTargets.Mask & (1 << landed)) != 0)
                        selection.Target = landed;
                }
                else
                {
                    return confirm && CommitCombo();
                }
            }
            else return false;
            // Every accepted change re-points the camera, and a cleared target of -1 gives an
            // empty mask.
            controls.CameraActor = -1; controls.CameraTarget = selection.Target;
            controls.TargetMask = selection.Target >= 0 ? 1 << selection.Target : 0;
            return true;
        }

        /// <summary>
        /// Runs the navigation command from <paramref name="current"/> in
        /// <paramref name="direction"/> over the ability's target order and returns where it lands.
        /// </summary>
        private int NavigateAbilityTarget(int current, int direction)
        {
            var targets = State.Navigation;
            targets.Order = State.AbilityTargets.Order;
            targets.Current = current;
            targets.Direction = direction;
            targets.Requested++;
            var result = Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.NavigateTarget));
            if (!result.Succeeded) throw new InvalidOperationException(result.Error);
            return targets.Selected;
        }

        private bool CancelCombo()
        {
            // The bound handler returns to the command list immediately; only one original action
            // is queued by a confirmed combination.
            State.Selection.Stage = BattleSelectionStage.Idle;
            State.Selection.Revision++;
            State.Controls.Ready = true;
            // Menu 7 is the combination entry of the command menu.
            State.Controls.Menu = 7;
            return true;
        }
        private CommandResult InitializePlayerControls()
        {
            var cycle = State.Cycle;
            var controls = State.Controls;
            var actor = State[cycle.Slot];
            CommandResult result = Commands.ExecuteImmediate(World,
                new CombatCommand(CombatOperation.PrioritizeTargets, Attacker: actor, Targets: _opponents[cycle.Slot]));
            if (!result.Succeeded) return result;
            State.Selection.Stage = BattleSelectionStage.Idle;
            State.Navigation.Order = State.Priority.Entries;
            // Recording the turn here stops AdvanceTick from initializing the same turn again.
            controls.TurnSeen = cycle.Requested;
            controls.Ready = true;
            controls.NavigationArmed = 0;
            controls.CommandCounts = true;
            State.Records.BeginCommandPhase();
            // Mounted actors start on menu 19 when command bit 0x040 is set, otherwise 16. On
            // foot, status bit 0x02 picks 2, then command bit 0x040 picks 4, and otherwise 1.
            controls.Menu = actor.Mounted ? (actor.CommandTable & 0x040) != 0 ? 19 : 16
                : (actor.Status7c & 0x02) != 0 ? 2
                : (actor.CommandTable & 0x040) != 0 ? 4
                : 1;
            // The actor's previous target is kept only while it still passes IsPlayerTarget.
            // Otherwise the priority default is used.
            State.SelectedTarget = IsPlayerTarget(actor.CurrentTarget)
                ? actor.CurrentTarget : State.Priority.Default;
            controls.CameraActor = cycle.Slot;
            controls.CameraTarget = State.SelectedTarget;
            // A negative target gives an empty mask instead of a shift by a negative count.
            controls.TargetMask = State.SelectedTarget < 0 ? 0 : 1 << State.SelectedTarget;
            return CommandResult.Success;
        }

        /// <summary>
        /// Resolve one relocation edge of the command ring (bound tables 80082680/800827b0, called
        /// by control-method 15 at 80045908). The authored disabled masks decide whether the
        /// physical press moves or leaves the current menu.
        /// </summary>
        public int RingTarget(int direction)
        {
            var controls = State.Controls;
            // An out-of-range direction or slot, or a menu outside the ring, leaves the menu
            // unchanged.
            if ((uint)direction > 3 || (uint)State.Cycle.Slot >= 11 || controls.Menu is not (1 or 2 or 3 or 4 or 7 or 8 or 9 or 10 or 16 or 17 or 18 or 19 or 21 or 22 or 23 or 24))
                return controls.Menu;
            // Original command-ring routing uses enum/static cursor resets. Only post-target
            // physical relocation enters this follow-up method, via method 8's bound cursor byte.
            var route = _menuRoutes[controls.Menu, direction];
            // Unlike SetButtons, a missing or disabled route here is not an error and has no
            // two-press alternate. The menu simply stays.
            if (route.Destination == 0 || (route.Disabled != 0 && (State[State.Cycle.Slot].CommandTable & route.Disabled) != 0))
                return controls.Menu;
            return route.Destination;
        }

        /// <summary>
        /// Apply one physical input edge to the controller's menu and target cursor. Control
        /// orientation comes from the original two-controller BIOS key mapping.
        /// </summary>
        /// <returns>Whether retained input, navigation, or an authored target action changed.</returns>
        public bool SetButtons(int buttons)
        {
            if ((uint)buttons > 0xffff) { throw new ArgumentOutOfRangeException(nameof(buttons)); }
            if (!ReferenceEquals(World.Battle, State))
            {
                return false;
            }
            BattleControls controls = State.Controls;
            // Only bits that were up on the previous call and are down now count as presses, so a
            // held button never repeats. For example, a previous state of 0x0020 and a new state
            // of 0x0060 give an edge of 0x0040.
            int edge = buttons & ~controls.Buttons & 0xffff;
            // The stored state is updated before any early return, so the next call measures its
            // edges against this call even when nothing acts.
            controls.Buttons = buttons;
            // This is set from the edge alone, before the turn-window check, so a press registers
            // with the message display even outside the player's window.
            State.Message.Pressed = edge != 0;
            if (edge == 0 || !PlayerCanAct) { return false; }
            // An open list or targeting page takes the press before the Ready check, because
            // opening a page clears Ready.
            switch (State.Selection.Stage)
            {
                case BattleSelectionStage.List: case BattleSelectionStage.Targeting:
                    return SetSelectionButtons(edge);
            }
            if (!controls.Ready) { return false; }
            var actor = State[State.Cycle.Slot];
            int commandFlags = actor.CommandTable;
            // A command press needs at least one bit of 0x00b0 and no direction bit of 0xf000, and
            // it allows 0x0040 only together with 0x0020. For example, 0x0060 counts, while 0x0050
            // does not.
            bool commandEdge = (edge & 0x00b0) != 0 && (edge & 0xf000) == 0
                && ((edge & 0x0020) != 0 || (edge & 0x0040) == 0);
            // Each command flag is a bool, so the non-short-circuit & is plain conjunction. The
            // first enabled command in this order takes the press, and the commands after it are
            // never tried.
            if (controls.GuardCommand & commandEdge) { return Defend(); }
            if (controls.EscapeCommand & commandEdge) { return Escape().Succeeded; }
            if (controls.GearCommand & commandEdge) { return CallGear(); }
            if (controls.ItemCommand & commandEdge) { return OpenItems(); }
            if (controls.TechniqueCommand & commandEdge) { return OpenTechniques(); }
            if (controls.BoosterCommand & commandEdge) { return Booster(); }
            if (controls.SpecialCommand & commandEdge) { return OpenSpecialOptions(); }
            if (controls.ComboCommand & commandEdge) { return OpenCombo(); }
            // When several direction bits arrive in one edge, 0x2000 wins over 0x4000, then
            // 0x8000, then 0x1000.
            int direction = (edge & 0x2000) != 0 ? 0 : (edge & 0x4000) != 0 ? 1
                : (edge & 0x8000) != 0 ? 2 : (edge & 0x1000) != 0 ? 3 : -1;
            // RingTarget accepts this same menu set. On any other menu a direction falls through
            // to target editing.
            if (direction >= 0 && controls.Menu is 1 or 2 or 3 or 4 or 7 or 8 or 9 or 10
                    or 16 or 17 or 18 or 19 or 21 or 22 or 23 or 24)
            {
                // Menu 6 binds the row's method 14. Its disabled masks arm, then disable a second
                // physical input (801f3b34 / method 14). The menu-8 list consumes physical input
                // through method 16 only; method 15 is reached after a target exists.
                BattleMenuRoute route = _menuRoutes[controls.Menu, direction];
                // A zero destination means the package carries no route for this menu and
                // direction. That is treated as unusable data, not as a blocked move.
                if (route.Destination == 0)
                {
                    throw new InvalidOperationException("Reinstall this battle: its combat package has no routes for the Gear command ring.");
                }
                // A route with no mask, or with all its disabled bits clear in the actor's command
                // table, moves at once and drops any half-finished alternate press.
                if (route.Disabled == 0 || (commandFlags & route.Disabled) == 0)
                {
                    controls.Menu = route.Destination;
                    controls.NavigationArmed = 0;
                    return true;
                }
                // A blocked route with an alternate needs two presses. The first press only arms;
                // the second disarms and then moves to the alternate if the alternate's own mask
                // allows it. Both presses report a change.
                if (route.Alternate >= 0)
                {
                    if (controls.NavigationArmed != 0)
                    {
                        controls.NavigationArmed = 0;
                        if (route.AlternateDisabled == 0 || (commandFlags & route.AlternateDisabled) == 0)
                        {
                            controls.Menu = route.Alternate;
                        }
                    }
                    else
                    {
                        controls.NavigationArmed = 1;
                    }
                    return true;
                }
                // A blocked route without an alternate leaves the menu and the armed state as they
                // are.
                return false;
            }
            if (controls.AttackPage && direction >= 0 && !State.FormationCommitted)
            {
                // Before first-input commitment a directional press is a target edit.
                if ((!actor.Mounted || State.GearStep == 0) && State.SelectedTarget >= 0)
                {
                    var navigation = State.Navigation;
                    navigation.Current = State.SelectedTarget;
                    navigation.Direction = direction;
                    navigation.Requested++;
                    CommandResult result = Commands.ExecuteImmediate(World,
                        new CombatCommand(CombatOperation.NavigateTarget));
                    if (!result.Succeeded)
                    {
                        throw new InvalidOperationException(result.Error);
                    }
                    // The navigation command's choice replaces the selection and the camera
                    // follows it, with the actor camera released to -1.
                    State.SelectedTarget = navigation.Selected;
                    controls.CameraActor = -1;
                    controls.CameraTarget = navigation.Selected;
                    controls.TargetMask = 1 << navigation.Selected;
                    return true;
                }
            }
            // The back press is 0x0040 with no direction bit and no 0x0020, so it never overlaps
            // the command press tested above.
            if (controls.AttackPage && (edge & 0x0040) != 0 && (edge & 0xf020) == 0)
            {
                // Command 37 leaves once input has been committed; before that, the press returns
                // to the command list with no queued prefix actions.
                if (State.FormationCommitted
                        || (actor.Mounted && State.GearStep != 0)) { return EndAttack(); }
                // Full remaining AP means no input has been spent this turn, so backing out costs
                // nothing. Menu 25 returns to 16, any other page returns to 1, and the actor goes
                // back home.
                if (State.RemainingAp == actor.Character.ApPerTurn)
                {
                    controls.Menu = controls.Menu == 25 ? 16 : 1;
                    controls.PreviewReset++; actor.Position = actor.Home;
                    return true;
                }
            }
            if (controls.AttackCommand && commandEdge) { return Approach(State.SelectedTarget); }
            if (controls.AttackPage && (edge & 0xf000) == 0)
            {
                // The original action-page bindings are triangle, circle, and square.
                if ((edge & 0x0020) != 0) { return Attack(3, State.SelectedTarget); }
                if ((edge & 0x0080) != 0 && (edge & 0x0060) == 0) { return Attack(1, State.SelectedTarget); }
                if ((edge & 0x0010) != 0 && (edge & 0x00e0) == 0) { return Attack(2, State.SelectedTarget); }
            }
            return false;
        }

        /// <summary>The live, shared encounter interpreted by all visible participants.</summary>
        public BramezoWorld World { get; }

        /// <summary>Entity and phase state for this encounter only.</summary>
        public BattleState State { get; }

        /// <summary>Disc field selecting the arena model.</summary>
        public int Field { get; }

        /// <summary>Formation record selecting the encounter and statistics.</summary>
        public int Formation { get; }

        /// <summary>Sole mutator allowed to apply this encounter's command records.</summary>
        public CommandExecutor<BramezoWorld, CombatCommand> Commands { get; }

        /// <summary>Immutable original per-enemy branch used by upper imported decision programs.</summary>
        public EnemyAiScript EnemyScript { get; }

        /// <summary>Execute a command whose phase 5/3/4 common code receives this encounter.</summary>
        public CommandResult Decide(int slot, BattleProgram program)
        {
            if (!ReferenceEquals(World.Battle, State)) { return new CommandResult(false, "The encounter has retired."); }
            // The three enemy programs map to rows 0..2 of _decisions, and any other program has
            // no decision.
            int phase = program switch
            {
                BattleProgram.Turn => 0,
                BattleProgram.Reaction => 1,
                BattleProgram.EndTurn => 2,
                _ => -1,
            };
            // Only enemy slots 3..10 carry decisions, and only for slots bound by
            // BindEnemyPrograms.
            if (slot is < 3 or > 10 || phase < 0 || _decisions[phase, slot] == null)
            {
                return new CommandResult(false, "No imported decision exists for this enemy phase.");
            }
            var decisions = State.Decisions;
            // The ready markers are cleared before the decision runs, so a decision that readies
            // nothing leaves them at -1 and None.
            decisions.ReadySlot = -1;
            decisions.ReadyProgram = BattleProgram.None;
            switch (phase)
            {
                case 0: decisions.TurnSlot = slot; break;
                case 1: decisions.ReactionSlot = slot; break;
                case 2: decisions.EndTurnSlot = slot; break;
            }
            return _decisions[phase, slot](World);
        }

        /// <summary>
        /// Attach each enemy's immutable AISHA/AIDA branch to the three imported inspection
        /// decisions (8008a9c0; enemy-phase helpers at 80054b8c/800552fc/80049aa8).
        /// </summary>
        private void BindEnemyPrograms(EnemyAiScript script)
        {
            BattleProgram[] programs = { BattleProgram.Turn, BattleProgram.Reaction, BattleProgram.EndTurn };
            for (int slot = CombatParties.HeroCount; slot < CombatParties.PartySize; slot++)
            {
                BattleParticipant enemy = State[slot];
                // An empty enemy slot gets no decision and keeps a null entry, which Decide
                // reports as missing.
                if (!enemy.Filled) { continue; }
                // 801f5c00/04's predicates are the nonnegative first word of
                // offset+0x44/+0x80 (AISHA reactions and AIDA end-turn programs).
                enemy.ReactionProgram = script.Start(enemy.EnemyType, 2) >= 0;
                enemy.EndTurnProgram = script.Start(enemy.EnemyType, 3) >= 0;
                for (int phase = 0; phase < programs.Length; phase++)
                {
                    BattleProgram selected = programs[phase];
                    // Copies are taken per iteration because the loop variables slot and phase are
                    // shared by every iteration. Lambdas capturing them directly would all see
                    // their final values.
                    int actor = slot;
                    CommandExecutor<BramezoWorld, CombatCommand> executor = Commands;
                    _decisions[phase, slot] = world =>
                        EnemyAiInterpreter.Decide(world, executor, script, actor, selected);
                }
            }
        }

        /// <summary>Run the installed original damage calculation for its bound actor.</summary>
        public CommandResult Calculate(int slot)
        {
            // Only a filled slot in 0..10 of the live encounter has a calculation to run.
            if (!ReferenceEquals(World.Battle, State) || slot < 0 || slot > 10 || !State[slot].Filled)
            {
                return new CommandResult(false, "No current actor owns this calculation.");
            }
            return Commands.ExecuteImmediate(World, _calculate[slot]);
        }

        /// <summary>
        /// Advance one battle frame: the requested HUD ticks and every turn-boundary command they
        /// unlock, in native order, until the turn waits on input, playback, or a later frame.
        /// </summary>
        public CommandResult AdvanceTick(int hudTicks = 1)
        {
            if (hudTicks < 1)
            {
                return new CommandResult(false, "A battle frame runs at least one HUD tick (8008a9c0).");
            }
            if (!ReferenceEquals(World.Battle, State)) { return new CommandResult(false, "The encounter has retired."); }
            // While an installed event holds combat, a frame advances neither the displays nor the
            // turn.
            if (State.Script is { CombatActive: false }) { return CommandResult.Success; }
            // This is skipped during a frame pass so the displays are not ticked twice in one
            // frame.
            if (!State.Displays.InFramePass)
            {
                State.Displays.AdvanceTick();
            }
            State.Selection.AdvanceTick();
            bool timeAdvanced = false;
            // A frame takes at most 32 boundary steps. Every path that waits returns early, so
            // using up the budget is reported as a failure rather than dropped.
            for (int n = 0; n < 32; n++)
            {
                // First-aid control runs before every boundary step. If an event takes combat back
                // during it, the frame stops at once.
                var response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.AdvanceTurn));
                if (!response.Succeeded) { return response; }
                var Script = State.Script;
                if (Script is { CombatActive: false }) { return CommandResult.Success; }
                TurnCycle cycle = State.Cycle;
                BattleActionQueue queue = State.Queue;
                BattleTiming timing = State.Timing;
                switch (cycle.Stage)
                {
                    case TurnStage.Initialized:
                        response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.InitializeReadiness));
                        break;
                    case TurnStage.Time:
                        // The time stage consumes this frame's HUD ticks once; a second visit waits
                        // for the next frame.
                        if (timeAdvanced) { return CommandResult.Success; }
                        timeAdvanced = true;
                        response = CommandResult.Success;
                        for (int tick = 0; tick < hudTicks && response.Succeeded; tick++)
                        {
                            timing.Requested++;
                            response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.TickReadiness));
                        }
                        break;
                    case TurnStage.Selected:
                        response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.SelectReady));
                        break;
                    case TurnStage.Status:
                        response = Commands.ExecuteImmediate(
                            World, new CombatCommand(CombatOperation.ExpireStatus, Target: State.StatusExpiration.Target));
                        break;
                    case TurnStage.Reloaded:
                        response = Commands.ExecuteImmediate(
                            World, new CombatCommand(CombatOperation.ReloadReadiness, Target: timing.ReloadTarget));
                        break;
                    case TurnStage.Active:
                    case TurnStage.PostWait:
                    {
                    // TurnSeen equals Requested once InitializePlayerControls has run, so a human
                    // turn's controls are set up once per turn, not once per frame. Automatic
                    // player turns go through AutomaticTurn instead.
                    if (cycle.Stage == TurnStage.Active && cycle.Slot < 3 && State.Controls.TurnSeen != cycle.Requested)
                    {
                        response = cycle.Kind == TurnKind.Automatic ? AutomaticTurn() : InitializePlayerControls();
                        if (!response.Succeeded) { return response; }
                    }
                    // A pending boarding blocks the queue until its drawing is complete, and the
                    // frame waits in the meantime.
                    if (_boardingSlot >= 0 && !FinishBoarding())
                    {
                        return CommandResult.Success;
                    }

                    if (queue.Requested == queue.Completed)
                    {
                        return CommandResult.Success;
                    }
                    // Running differing from Requested marks a newly queued action that has not
                    // been prepared. Everything down to Records.Build runs once per action.
                    if (queue.Running != queue.Requested)
                    {
                        // Damage calculation runs before the active sequence is accepted (800264f8).
                        var actor = queue.ExpectedActor;
                        if (actor == null || !ReferenceEquals(State[actor.Slot], actor))
                            return new CommandResult(false, "The action has no current encounter owner.");
                        // Enemies pick their action before it begins. Players have already queued
                        // theirs through the input methods.
                        if (actor.Slot >= 3)
                        {
                            response = Decide(actor.Slot, queue.ExpectedProgram ?? BattleProgram.None);
                            if (!response.Succeeded) { return response; }
                            // 8008a9c0 constructs a skipped real turn as process section 1, whose
                            // waiting path queues main 2. Only that exact transition removes the
                            // action without ordering motion.
                            if (cycle.Kind == TurnKind.Skipped && queue.ExpectedProgram == BattleProgram.Turn)
                            {
                                queue.Running = queue.Completed = queue.Requested;
                                break;
                            }
                        }
                        // BeginAction runs before Calculate so the calculation sees the started
                        // action.
                        response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.BeginSequence, Attacker: actor));
                        if (!response.Succeeded) { return response; }
                        response = Calculate(actor.Slot);
                        if (!response.Succeeded) { return response; }
                        // A mounted enemy's Turn or Reaction program with any prepared actions
                        // counts as leaving its row. Other enemy programs do not count by this
                        // test.
                        bool removedRow = actor.Slot >= 3 && actor.Mounted
                            && queue.Playback.Preparation.Length > 0;
                        if (removedRow)
                        {
                            var phase = queue.ExpectedProgram;
                            removedRow = phase is BattleProgram.Turn or BattleProgram.Reaction;
                        }
                        var preparation = queue.Playback.Preparation;
                        // Any prepared attack, fire attack, relocation or item also counts as
                        // leaving the row, whatever the actor or program. The |= can only add to
                        // the result above.
                        for (int action = 0; action < preparation.Length; action++)
                        {
                            ref var value = ref preparation[action];
                            removedRow |= value.Kind is BattleActionKind.Attack or BattleActionKind.FireAttack
                                or BattleActionKind.Relocate or BattleActionKind.Item;
                        }
                        // This is true when a player attack can be followed by another input: AP
                        // remains, the actor and its selected target in 0..10 are alive, and the
                        // turn is not forced to end. In that case the actor stays in place instead
                        // of returning.
                        bool row = queue.ExpectedProgram == BattleProgram.PlayerAttack && State.RemainingAp > 0
                            && actor.Hp > 0 && State.SelectedTarget is >= 0 and < 11
                            && State[State.SelectedTarget].Hp > 0 && !InputEndsTurn(actor);
                        // Approach and Return programs move the actor themselves, so they never
                        // get an extra Return appended.
                        if (removedRow && queue.ExpectedProgram is not (BattleProgram.PlayerApproach or BattleProgram.PlayerReturn) && !row)
                        {
                            queue.Playback.AppendPrepared(new BattleAction(BattleActionKind.Return)
                            {
                                Home = actor.Home,
                                Target = actor.CurrentTarget,
                            });
                        }
                        // The records are built after the optional Return so that they include it.
                        State.Records.Build(State, actor, queue.ExpectedProgram, cycle.Kind, queue.Playback.Preparation);
                    }
                    // The frame waits until the interface acknowledges the committed sequence
                    // through CompletePlayback.
                    if (queue.Playback.AwaitingPlayback)
                    {
                        return CommandResult.Success;
                    }
                    response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.AdvanceSequence));
                    if (!response.Succeeded) { return response; }
                    // A plan AdvanceActive left prepared has its text still pending, and the frame
                    // waits for it.
                    if (queue.Playback.Phase == SequencePhase.Prepared)
                    {
                        return CommandResult.Success;
                    }
                    response = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.FinishSequence));
                    // A player's turn ends after a technique, combination or return; an approach
                    // leaves the attack page open for the turn's inputs.
                    // After an attack it ends only when the same test as the row check above says
                    // no further input can follow.
                    if (cycle.Stage == TurnStage.Active && cycle.Slot < 3)
                    {
                        if (queue.Program is BattleProgram.PlayerTechnique or BattleProgram.PlayerCombo
                                or BattleProgram.PlayerReturn
                                || (queue.Program == BattleProgram.PlayerAttack && (State.RemainingAp <= 0
                               || State[cycle.Slot].Hp <= 0 || State.SelectedTarget is < 0 or >= 11
                               || State[State.SelectedTarget].Hp <= 0 || InputEndsTurn(State[cycle.Slot]))))
                        {
                            cycle.Completed = cycle.Requested;
                            if (queue.Program == BattleProgram.PlayerCombo)
                            {
                                State.Combo = false;
                            }
                        }
                        // After a player action the frame returns here instead of continuing the
                        // loop, and the caller receives FinishAction's result directly.
                        return response;
                    }
                    break;
                    }
                    case TurnStage.Finished:
                        return CommandResult.Success;
                    case TurnStage.Check:
                        return CommandResult.Success;
                    case TurnStage.Poses:
                        // Pose playback must settle before the turn progresses.
                        if (State.TurnEnd.Requested != State.TurnEnd.Completed)
                        {
                            return CommandResult.Success;
                        }
                        break;
                    default:
                        return new CommandResult(false, "No native handler owns this turn boundary.");
                }
                if (!response.Succeeded) { return response; }
            }
            return new CommandResult(false, "Native combat exceeded its turn-boundary progression budget.");
        }

        private bool ReactionEndsTurn(BattleParticipant actor)
        {
            return actor.Slot < 3 && !actor.Mounted && State.Decisions.ReactionEndsTurn;
        }

        private bool InputEndsTurn(BattleParticipant actor)
        {
            // Automatic turns open no human menu even when their imports end the turn.
            return State.Cycle.Kind == TurnKind.Automatic || ReactionEndsTurn(actor)
                || (actor.Slot < 3 && !actor.Mounted && State.Chain >= 8);
        }

        /// <summary>Retire the committed sequence after the interface has accepted its receipt.</summary>
        public bool CompletePlayback(long receipt)
        {
            return ReferenceEquals(World.Battle, State) && State.Queue.Playback.Acknowledge(receipt);
        }

        /// <summary>
        /// Build the encounter's original fighting party. Every filled save-state party slot is a
        /// simultaneous fighter with its own record, mounted state, and Gear (8008b244/8008d034).
        /// </summary>
        public static List<BattleFighter> LiveFighters(BramezoWorld world, bool escort)
        {
            var fighters = new List<BattleFighter>();
            // A guest-Gear formation fights with the party slot 0 record alone, always marked
            // mounted.
            if (escort)
            {
                CharacterState guest = world.PartyRecord(0) ?? throw new InvalidOperationException(
                    "A guest-Gear formation needs a member in party slot 0.");
                fighters.Add(new BattleFighter(guest.Id, guest.Gear.Id, true));
                return fighters;
            }
            for (int slot = 0; slot < 3; slot++)
            {
                CharacterState member = world.BattlePartyMember(slot);
                // Fighters come from the battle party, but the mounted flag comes from the
                // matching field record. A missing field record counts as on foot.
                if (member != null)
                    fighters.Add(new BattleFighter(member.Id, member.Gear.Id,
                        world.PartyRecord(slot)?.Mounted == true));
            }
            if (fighters.Count == 0)
                throw new InvalidOperationException("The live party has no fighter for the battle.");
            return fighters;
        }

        /// <summary>Build a disposable encounter from one authoritative disc formation.</summary>
        public static BattleEncounter FromDisc(BramezoWorld world, BramezoDisc disc, int field,
            int formation, CommandExecutor<BramezoWorld, CombatCommand> commands = null)
        {
            return FromDisc(world, disc, field, FieldArchive.Load(disc, field).Encounters, formation, commands);
        }

        /// <summary>Guest/monster-trap continuation: resolve a formation from the transition's field package.</summary>
        public static BattleEncounter FromDisc(BramezoWorld world, BramezoDisc disc, int field,
            byte[] encounters, int formation, CommandExecutor<BramezoWorld, CombatCommand> commands = null)
        {
            byte[] definition = BattleArenaSource.Formation(encounters, formation);
            var metadata = new BattleFormation(definition);
            // The capture is taken and cleared before the build, so it applies to this encounter
            // only, even if the build fails.
            BattleEntryCapture capture = world.EntryCapture;
            world.EntryCapture = null;
            // Formation flag 0x10 selects the guest-Gear party. The parsed document is disposed
            // when this block ends, so the constructor must copy anything it keeps from the root
            // element.
            using (JsonDocument parsed = BattleEncounterSource.Build(disc, field, encounters, formation,
                LiveFighters(world, (metadata.Flags & 0x10) != 0),
                capture == null ? null : new Func<int, byte?>(capture.Byte)))
            {
                // The enemy script is file EnemySet × 2 of directory 13, so enemy set 5 reads file
                // 10.
                var encounter = new BattleEncounter(world, parsed.RootElement,
                    commands ?? new CommandExecutor<BramezoWorld, CombatCommand>(
                        new XenogearsCombatRules()), new EnemyAiScript(disc.DirectoryFile(13, metadata.EnemySet * 2)));
                var damageCaps = new BattleOverlayTables(disc);
                encounter.State.FootDamageCap = damageCaps.FootDamageCap;
                encounter.State.GearDamageCap = damageCaps.GearDamageCap;
                // A present event id binds the formation's event program before combat starts.
                if (DiscEvent(disc, metadata) is var installed && installed.HasValue)
                {
                    encounter.InstallEvent(installed.Value.Program, installed.Value.Messages);
                }
                return encounter;
            }
        }

        /// <summary>The immutable original battle event against which Run 11 is its rewrite.</summary>
        public BattleEventProgram EventProgram { get; private set; }

        /// <summary>The original raw 4-byte packages; empty when GAME.BIN's sentinel left them absent.</summary>
        public byte[] EventMessages { get; private set; }

        /// <summary>The native-order resumable interpreter once invented by Run 11.</summary>
        public BattleEventInterpreter Event { get; private set; }

        /// <summary>True until the original command-14 delay escapes on which package 39 runs.</summary>
        public bool EventOpening { get; private set; }

        /// <summary>Install a live battle event into one fresh encounter.</summary>
        public void InstallEvent(BattleEventProgram program, byte[] messages)
        {
            // An encounter takes one event, and a second install is refused.
            if (State.Script != null)
            {
                throw new InvalidOperationException("The encounter already has a battle event state.");
            }
            EventProgram = program;
            EventMessages = messages;
            // 8008a9c0's battle-event start: float_start, poses, SE/cue clear, camera
            // 8002c97c(2) with work short one (~9.02625 s, 801e80f0), interpreter 3, command 6.
            State.Script = new BattleCinematicState { EventInstalled = true, CameraMode = 2, CombatActive = false };
            // CombatActive starts false, so AdvanceTick does nothing until AdvanceEvent hands
            // combat back.
            EventOpening = true;
        }

        /// <summary>Formation metadata and packages 32+2s/33+2s.</summary>
        public static (BattleEventProgram Program, byte[] Messages)? DiscEvent(BramezoDisc disc, BattleFormation formation)
        {
            if (!formation.EventEnabled)
            {
                return null;
            }
            // ScriptTableManager 800227ac validates package 33's container as id|length|packages
            // plus all-ones after its length; 800245f8 then allocates its internal slot count.
            byte[][] table = ResourceContainer.Split(disc.DirectoryFile(EventDirectory, 0), 1, 255, true);
            // Each event takes two consecutive parts, program then messages, so event 3 uses parts
            // 6 and 7. Both parts must exist, and the program part must be non-empty.
            int part = formation.Event * 2;
            if (part + 1 >= table.Length || table[part].Length == 0)
            {
                throw new InvalidOperationException(
                    $"Formation event {formation.Event} has no program in directory {EventDirectory} " +
                    $"file 0 (part {part} of {table.Length}).");
            }
            byte[] program = BramezoDisc.Unpack(table[part]);
            // An empty message part yields an empty array instead of being unpacked.
            byte[] messages = table[part + 1].Length == 0 ? Array.Empty<byte>()
                : BramezoDisc.Unpack(table[part + 1]);
            return (new BattleEventProgram(program), messages);
        }

        /// <summary>Run Run 11's rewritten interpreter against a host; the guards and append order are the release code's.</summary>
        public BattleEventInterpreter AttachEvent(IBattleEventHost host)
        {
            BattleEventProgram program = EventProgram ?? throw new InvalidOperationException("The encounter has no event program.");
            // A host can be attached only once.
            if (Event != null)
            {
                throw new InvalidOperationException("The encounter's event already has its host.");
            }
            return Event = new BattleEventInterpreter(program, State.Script, host,
            // A filled party position names its character; any other position reads 255.
            position => position is >= 0 and < 3 && State[position].Filled ? State[position].Character.Id : 255)
            { Battle = State };
        }

        /// <summary>The original two interpreter activations per frame while the event remains installed.</summary>
        public bool AdvanceEvent()
        {
            if (!ReferenceEquals(World.Battle, State) || Event is not { } events
                || State.Script is not { } script)
            {
                return false;
            }
            // Between calls, active combat means the event is idle. Otherwise a new call starts,
            // and when none can start, combat resumes.
            if (!events.Calling)
            {
                if (script.CombatActive)
                {
                    return false;
                }
                if (!events.BeginCall())
                {
                    script.CombatActive = true;
                    return false;
                }
            }
            // The first frame that reports no further work ends the opening.
            if (!events.Frame() && EventOpening)
            {
                EventOpening = false;
                // Only a non-ending battle receives the post-event restore to camera mode 1.
                if (!script.EndRequested)
                {
                    script.CameraMode = 1;
                }
            }
            return true;
        }

        /// <summary>
        /// Battle event 39 (801e80f0): assign Gear 0 to the member in battle slot 0 and to the
        /// roster's first record, place that Gear, and finish boarding once the drawing has shown it.
        /// </summary>
        public bool Mount(BattlePlayback drawing)
        {
            // The equipment edits run once. Repeated calls while the drawing is unfinished only
            // poll Board.
            if (!_mounting)
            {
                BattleParticipant membership = State[0];
                if (!membership.Filled)
                    throw new InvalidOperationException("Battle event 39 (801e80f0): battle slot 0 holds no party member to board.");
                World.AssignGear(membership.Character, 0);
                World.AssignGear(World.Roster.Get(0), 0);
                CommandResult placed = State.PlaceGear(0);
                if (!placed.Succeeded)
                    throw new InvalidOperationException("Battle event 39 (801e80f0): " + placed.Error);
                _mounting = true;
            }
            // With no drawing, boarding completes on the same call.
            if (drawing != null && !drawing.Board(0))
            {
                return false;
            }
            _mounting = false;
            State.Boarded(0);
            return true;
        }

        /// <summary>Select the ITEM page and start the bound item-layout command.</summary>
        public bool OpenItems()
        {
            // Command bit 0x10 disables items, as 0x20 disables techniques and 0x40 disables
            // approach.
            if (!PlayerCanAct || !State.Controls.ItemsEnabled || !State.Controls.Ready || !State.Controls.ItemCommand
                    || State.Selection.Stage != BattleSelectionStage.Idle || (State[State.Cycle.Slot].CommandTable & 0x10) != 0)
            {
                return false;
            }
            CommandResult result = Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.BuildItemInventory));
            if (!result.Succeeded) { throw new InvalidOperationException(result.Error); }
            var selection = State.Selection;
            selection.Kind = BattleSelectionKind.Items;
            selection.Stage = BattleSelectionStage.List;
            selection.Cursor = selection.Scroll = selection.Counter = 0;
            selection.Pointer = 4;
            selection.Target = -1;
            selection.Revision++;
            State.Controls.Ready = false;
            return true;
        }

        /// <summary>The engine-owned item definition derived from the overlay tables.</summary>
        public BattleItem ItemDefinition(int item) => (uint)item < 48 ? _items[item] : default;

        /// <summary>All sixteen title-held names, with unavailable titles preserved as gaps.</summary>
        public ReadOnlySpan<BattleTechnique?> Techniques
        {
            get { return State.Cycle.Slot is >= 0 and < 3 ? TechniquesFor(State[State.Cycle.Slot]) : default; }
        }

        /// <summary>Whether this actor's mode table lists a valid title (80083de8) and has memory MP.</summary>
        public bool TechniqueAvailable(int ability)
        {
            // Exactly sixteen titles are expected. A gap, or an index outside 0..15, counts as
            // unavailable.
            if ((uint)ability >= 16 || Techniques.Length != 16 || Techniques[ability] is not { } technique) { return false; }
            var actor = State[State.Cycle.Slot];
            // Title n is bit 0x8000 >> n, so title 2 is 0x2000. Mounted actors read Abilities3,
            // and actors on foot read Abilities1.
            return ((actor.Mounted ? actor.Character.Abilities3 : actor.Character.Abilities1)
                    & (0x8000 >> ability)) != 0 && actor.Character.Ep >= technique.Cost;
        }

        /// <summary>Whether the authored title's exchange/divide operation deals ether damage.</summary>
        public bool TechniqueDealsEtherDamage(int ability) => TechniqueOperation(ability, true);
        /// <summary>Whether the authored title's exchange/addition operation restores HP.</summary>
        public bool TechniqueRestoresHp(int ability) => TechniqueOperation(ability, false);
        /// <summary>Whether a named caster's title can reach its exchange/addition operation.</summary>
        public bool TechniqueRestoresHp(BattleParticipant actor, int ability) =>
            TechniqueOperation(actor, ability, false, false, false);

        /// <summary>Gear repair is meaningful only with a mounted caster.</summary>
        public bool TechniqueRepairsGear(int ability)
        {
            // Repair queries require the current actor to be mounted.
            return State.Cycle.Slot is >= 0 and < 3
                && State[State.Cycle.Slot].Mounted && TechniqueOperation(State[State.Cycle.Slot], ability, false, false, true);
        }

        /// <summary>Whether the authored exchange operation applies to physical accuracy (flag 0x100, sum 1024).</summary>
        public bool TechniqueLowersPhysicalAccuracy(int ability) => TechniqueOperation(ability, false, true);

        private bool TechniqueOperation(int ability, bool damage, bool accuracy = false)
        {
            return State.Cycle.Slot is >= 0 and < 3
                && TechniqueOperation(State[State.Cycle.Slot], ability, damage, accuracy, false);
        }

        private bool TechniqueOperation(BattleParticipant actor, int ability, bool damage,
            bool accuracy = false, bool repair = false)
        {
            ReadOnlySpan<BattleTechnique?> titles = TechniquesFor(actor);
            if ((uint)ability >= (uint)titles.Length || titles[ability] is not { } technique)
                return false;

            AttackProfile profile = null;
            // A profile with Character -1 applies to every actor and ends the search. Otherwise
            // the last profile matching the character and its Gear wins, with Gear -1 on foot.
            foreach (var candidate in _calculate[actor.Slot].Profiles ?? Array.Empty<AttackProfile>())
            {
                if (candidate.Character == -1)
                {
                    profile = candidate;
                    break;
                }
                if (candidate.Character == actor.Character.Id
                        && candidate.Gear == (actor.Mounted ? actor.Character.Gear.Id : -1))
                {
                    profile = candidate;
                }
            }
            if (profile == null || (uint)technique.Record >= (uint)profile.Records.Length
                || profile.Records[technique.Record] is not { } record)
            {
                return false;
            }

            foreach (var instruction in record)
            {
                if (instruction == null)
                {
                    continue;
                }

                foreach (var step in instruction)
                {
                    CombatCommand command = step.Command;
                    // The repair query looks only at the three repair operations, and the other
                    // queries never match them.
                    if (repair)
                    {
                        // The three repair arms.
                        if (command.Operation is CombatOperation.GearRepair
                            or CombatOperation.GearFrameRepair or CombatOperation.GearEtherRepair)
                            return true;
                    }
                    else
                    {
                        // Healing counts only for the plain restore query, not for the damage or
                        // accuracy queries.
                        if (!damage && !accuracy && command.Operation == CombatOperation.Healing)
                            return true;
                        if (accuracy && command.Operation == CombatOperation.Status
                            && (command.AttackFlags & 0x100) != 0
                            && command.Group == 0 && command.Mask == 0x400)
                            return true;
                        if (damage && command.Operation == CombatOperation.Physical
                            && (command.AttackFlags & 0x100) != 0 && command.PowerMode == 1 && command.DefenceMode == 1)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Whether one concrete record's exchange pass removes the target's physical accuracy.</summary>
        public bool RecordRemovesPhysicalAccuracy(BattleParticipant actor, int record)
        {
            if (!ReferenceEquals(State[actor.Slot], actor)) { return false; }
            AttackProfile profile = null;
            // This is the same profile search as in TechniqueOperation.
            foreach (var candidate in _calculate[actor.Slot].Profiles ?? Array.Empty<AttackProfile>())
            {
                if (candidate.Character == -1) { profile = candidate; break; }
                if (candidate.Character == actor.Character.Id
                    && candidate.Gear == (actor.Mounted ? actor.Character.Gear.Id : -1))
                    profile = candidate;
            }
            if (profile == null || (uint)record >= (uint)profile.Records.Length
                || profile.Records[record] is not { } table) { return false; }
            foreach (var step in table)
            {
                if (step == null) { continue; }
                foreach (var instruction in step)
                {
                    if (instruction.Command.Operation == CombatOperation.ClearStatus
                        && (instruction.Command.Mask & 0x80) != 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>Select the human technique page used by control methods 6..8 (8008a9c0 / 801f3b34).</summary>
        public bool OpenTechniques()
        {
            if (!PlayerCanAct || !State.Controls.Ready || !State.Controls.TechniqueCommand
                || State.Selection.Stage != BattleSelectionStage.Idle
                || (State[State.Cycle.Slot].CommandTable & 0x20) != 0)
            {
                return false;
            }
            var selection = State.Selection;
            selection.Kind = BattleSelectionKind.Techniques;
            selection.Stage = BattleSelectionStage.List;
            selection.Cursor = selection.Scroll = selection.Counter = 0;
            selection.Pointer = 4;
            selection.Target = -1;
            selection.Revision++;
            State.Controls.Ready = false;
            return true;
        }

        /// <summary>True only for the original phase-1 human command window (801f3b34 / 8008a9c0).</summary>
        public bool PlayerCanAct =>
            ReferenceEquals(World.Battle, State)
            && State.Script is null or { CombatActive: true }
            && State.Phase == BattlePhase.Player
            && State.Cycle.Stage == TurnStage.Active
            && State.Cycle.Kind == TurnKind.Command
            && State.Cycle.Slot is >= 0 and < 3
            && State.Cycle.Requested != State.Cycle.Completed
            && State.Queue.Requested == State.Queue.Completed
            // 801f12dc's boarding component blocks the same command until 801ecf50 releases it.
            && _boardingSlot < 0;

        /// <summary>Original command-12 HP-sorted ring priority bitmask.</summary>
        public int MarkerMask => PlayerCanAct ? State.Controls.TargetMask & 0xffff : 0;

        /// <summary>Whether the command's HP-sorted ring contains this raw target index.</summary>
        public bool IsPlayerTarget(int target)
        {
            // Only enemy slots 3..10 can be targeted from the ring.
            if (!PlayerCanAct || target is < 3 or > 10) { return false; }
            var actor = State[State.Cycle.Slot];
            var other = State[target];
            // Actor status bits 0xc002 and target status bits 0xc001 exclude a pairing. A mounted
            // actor or target skips the row check; otherwise both rows must be 0..7 and reachable
            // in AccessibleRows.
            return actor.Filled && actor.Hp > 0 && (actor.Status7c & 0xc002) == 0
                && other.Filled && !other.Hidden && other.Hp > 0 && (other.Status7c & 0xc001) == 0
                && (actor.Mounted || other.Mounted || ((uint)actor.Row < 8 && (uint)other.Row < 8
                    && State.AccessibleRows[actor.Row, other.Row]));
        }

        /// <summary>Queue the command-26 relocation and advance the original command-18 grid wrapper.</summary>
        public bool Approach(int target)
        {
            // Command bit 0x40 disables approach. It is the same bit that starts the actor on menu
            // 4 or 19.
            if (!IsPlayerTarget(target) || State.FormationCommitted || State.RemainingAp <= 0
                    || (State[State.Cycle.Slot].CommandTable & 0x40) != 0)
                return false;
            // Menu 25 is used for mounted actors and 5 on foot. SetButtons' back press returns 25
            // to 16.
            State.Controls.Menu = State[State.Cycle.Slot].Mounted ? 25 : 5;
            State.SelectedTarget = target;
            State.Controls.CameraActor = -1; State.Controls.CameraTarget = target;
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Approach, TargetMask: 1 << target));
            var queue = State.Queue;
            queue.ExpectedActor = State[State.Cycle.Slot];
            // Incrementing Requested hands the action to AdvanceTick, which prepares it while
            // Running lags behind.
            queue.ExpectedProgram = BattleProgram.PlayerApproach; queue.Requested++;
            return true;
        }

        private static bool JoinsTargetRow(BattleParticipant actor) =>
            FirstInputMove(false, actor.Mounted, actor.Character.Id) == FirstMove.Row;

        /// <summary>
        /// What the first physical input does before it becomes an action: nothing once the
        /// formation is committed; on foot it joins the target's row (character 4 excepted);
        /// mounted it moves the Gear's row.
        /// </summary>
        public static FirstMove FirstInputMove(bool committed, bool mounted, int character)
        {
            if (committed) return FirstMove.None;
            // Character 4 on foot never changes row on its first input.
            return !mounted ? character == 4 ? FirstMove.None : FirstMove.Row : FirstMove.GearRow;
        }

        /// <summary>Approach's bound terminal into its verb command: arrival 1 moves nothing, any other delay moves the row.</summary>
        public static FirstMove ApproachMove(int delay, bool mounted) =>
            delay != 1 ? !mounted ? FirstMove.Row : FirstMove.GearRow : FirstMove.None;

        private void FirstGearInput(BattleParticipant actor, int target)
        {
            // Only an uncommitted mounted actor moves the Gear's row. Setting FormationCommitted
            // makes every later input skip the move.
            if (FirstInputMove(State.FormationCommitted, actor.Mounted, actor.Character.Id)
                != FirstMove.GearRow) return;
            CommandResult result = State.MoveGearRow(actor.Slot, target);
            if (!result.Succeeded) throw new InvalidOperationException(result.Error);
            State.FormationCommitted = true;
        }

        /// <summary>
        /// The three-input pattern table record the header's common chain selects for this
        /// input, or -1 for none.
        /// </summary>
        public int FootDeathblowRow(BattleParticipant actor, int cost)
        {
            // Patterns apply only to a three-cost input on foot with at least 3 AP left, and they
            // read the input codes entered so far.
            if (actor.Mounted || cost != 3 || _footPatterns == null || State.RemainingAp < 3)
                return -1;
            return _footPatterns.Row(
                new ReadOnlySpan<byte>(State.InputCodes, 0, State.InputCount), actor.Character.Abilities0);
        }

        /// <summary>The original pattern threshold gap, exactly as command 28 consumes it.</summary>
        public FootDeathblowPatterns FootPatterns => _footPatterns;
        /// <summary>Whether a row's foot deathblow record was present in the shared original table.</summary>
        public bool FootDeathblowInstalled(int slot, int row) =>
            (uint)slot < 3 && (uint)row < 7
            && _footDeathblows[slot] is { } records && records[row].Installed;

        /// <summary>
        /// Seven Command-28 foot-art definitions in the release H/N/P/O order for actors on foot.
        /// </summary>
        public ReadOnlySpan<BattleFootDeathblow> FootDeathblows =>
            State.Cycle.Slot is >= 0 and < 3 && !State[State.Cycle.Slot].Mounted
            && _footDeathblows[State.Cycle.Slot] is { } records
                ? records : ReadOnlySpan<BattleFootDeathblow>.Empty;

        /// <summary>All four Gear commands in the original kick/right-weapon/left-weapon/upgrade order.</summary>
        public ReadOnlySpan<BattleGearAttack> GearAttacks =>
            State.Cycle.Slot is >= 0 and < 3 && State[State.Cycle.Slot].Mounted
            && _gearAttacks[State.Cycle.Slot] is { } records
                ? records : ReadOnlySpan<BattleGearAttack>.Empty;

        /// <summary>Original input cost (1 kick, 2 right or Power Punch, 3 a new Gear tier) to command record.</summary>
        public int GearRecord(int cost)
        {
            if (cost is < 1 or > 3 || State.Cycle.Slot is < 0 or > 2)
                return -1;
            BattleParticipant actor = State[State.Cycle.Slot];
            if (!actor.Mounted || _gearAttacks[actor.Slot] is not { } records)
                return -1;
            // The command table's high bits disable the matching cost.
            if ((actor.CommandTable & (0x8000 >> (cost - 1))) != 0)
                return -1;
            if (State.GearStep == 0)
            {
                // The first input uses records 0..2 directly.
                return cost - 1;
            }
            // Tier t's three records start at 3 + 3t. Tier 1 with cost 2 gives record 7, whose
            // upgrade bit is 0x8000 >> 7 = 0x0100.
            int upgrade = 3 + State.GearTier * 3 + (cost - 1);
            // Later inputs use the tier's row, present only when its upgrade bit is set and its
            // record is installed.
            return State.GearTier >= 0 && (actor.Character.Abilities2 & (0x8000 >> upgrade)) != 0
                && records[upgrade].Installed ? upgrade : -1;
        }

        private bool GearAttack(BattleParticipant actor, int cost, int target)
        {
            var records = _gearAttacks[actor.Slot];
            int record = GearRecord(cost);
            // After the first input, every later input must stay on the selected target.
            if (record < 0 || (State.GearStep != 0 && target != State.SelectedTarget))
                return false;
            ref readonly BattleGearAttack command = ref records[record];
            GearState gear = actor.Character.Gear;
            if (gear.Fuel < command.Fuel)
                // Insufficient fuel refuses the input.
                return false;
            // Fuel is spent only after the check passes, and before any other state changes.
            gear.Fuel -= command.Fuel;
            bool adjustmentUsed = false;
            if (State.GearStep == 0)
            {
                int largest = State.GearTurnLevel;
                int upgrades = actor.Character.Abilities2;
                int disables = actor.CommandTable;
                // The first input sets the tier to cost - 1 only when the turn level is 1..3 and
                // at least the cost.
                if (largest is >= 1 and <= 3 && largest >= cost)
                {
                    State.GearTier = cost - 1;
                    int baseUpgrade = 3 + State.GearTier * 3;
                    // The tier's first upgrade bit always counts. The second and third count only
                    // while command bits 0x4000 and 0x2000 are clear. For cost 2, tier 1 tests
                    // bits 0x0200, 0x0100 and 0x0080.
                    adjustmentUsed = (upgrades & (0x8000 >> baseUpgrade)) != 0
                        || ((upgrades & (0x8000 >> (baseUpgrade + 1))) != 0
                            && (disables & 0x4000) == 0)
                        || ((upgrades & (0x8000 >> (baseUpgrade + 2))) != 0
                            && (disables & 0x2000) == 0);
                }
            }

            // Inputs beyond the buffer are still counted but not recorded.
            if ((uint)State.GearStep < (uint)State.GearInputs.Length)
                State.GearInputs[State.GearStep] = (byte)(cost - 1);
            State.GearStep++;
            // A first input that opens an upgrade tier keeps the turn's inputs; any other spends them.
            State.RemainingAp = adjustmentUsed ? actor.Character.ApPerTurn : 0;
            State.SelectedTarget = target;
            actor.CurrentTarget = target;
            State.PlayerHitMask = 1 << target;
            State.Controls.TargetMask = 0;
            State.Controls.CameraActor = actor.Slot; State.Controls.CameraTarget = target;
            // This runs after the step counter advances but reads only FormationCommitted, so only
            // the first uncommitted input moves the row.
            FirstGearInput(actor, target);
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack,
                command.DamageRecord, GearAnimation(actor, command.DamageRecord, command.Animation, target), TargetMask: 1 << target));
            var queue = State.Queue;
            queue.ExpectedActor = actor;
            queue.ExpectedProgram = BattleProgram.PlayerAttack; queue.Requested++;
            return true;
        }

        private int GearAnimation(BattleParticipant actor, int record, int animation, int target)
        {
            // A mounted actor against a recipient on foot uses the foot row for records 0..2 and
            // 12..14; every other record keeps its own animation.
            if (!actor.Mounted || (uint)actor.Slot >= 3 || State[target].Mounted
                || record is < 0 or (>= 3 and < 12) or >= 15)
            {
                return animation;
            }
            // Records 0..2 and records 12..14 both map to entries 0..2, so record 13 uses entry 1.
            return (_gearFootAnimations[actor.Slot]
                ?? throw new InvalidOperationException($"Slot {actor.Slot}: Gear record {record} against a recipient on foot needs records 15..17 (8009ca90), which the Gear bank does not hold."))[record < 3 ? record : record - 12];
        }

        /// <summary>Run the mounted Guard command's row recovery and defensive posture.</summary>
        public bool Defend()
        {
            if (!PlayerCanAct || State.FormationCommitted) { return false; }
            var actor = State[State.Cycle.Slot];
            if (!actor.Filled || actor.Hp <= 0 || (actor.Status7c & 0x8000) != 0) { return false; }
            if (actor.Mounted)
            {
                // A mounted actor can guard only before its first Gear input.
                if (State.GearStep != 0) { return false; }
                GearState gear = actor.Character.Gear;
                // With Attribute57 at 0 the recovery is 30. Otherwise it is the low byte times the
                // fuel of Gear record 0, or 0 when that table is absent.
                int guardRecovery = gear.Attribute57 == 0 ? 30
                    : (gear.Attribute57 & 255) * (_gearAttacks[actor.Slot]?[0].Fuel ?? 0);
                int recovery = guardRecovery & 0xffff;
                // Attack levels 1..3 add 20 per level, kept in 16 bits. For example, a base of 30
                // at level 2 gives 70, so 950 of 1000 fuel becomes 1000.
                if (actor.AttackLevel is >= 1 and <= 3)
                    recovery = (recovery + actor.AttackLevel * 20) & 0xffff;
                // Fuel recovery clamps at the Gear's maximum.
                gear.Fuel = Math.Min(gear.MaxFuel, (gear.Fuel + recovery) & 0xffff);
            }
            XenogearsCombatRules.Guard(State, actor);
            // Guarding does not count as a command.
            State.Controls.CommandCounts = false;
            // Guarding ends the turn.
            State.Cycle.Completed = State.Cycle.Requested;
            return true;
        }

        /// <summary>Toggle the mounted Gear's booster from command menu 21.</summary>
        public bool Booster()
        {
            if (!PlayerCanAct || State.Controls.Menu != 21) { return false; }
            var actor = State[State.Cycle.Slot];
            if (!actor.Filled || !actor.Mounted || actor.Hp <= 0) { return false; }
            CharacterState member = actor.Character;
            GearState gear = member.Gear;
            // Bit 0x8000 of the Gear's Status80 and the member's Status84 holds the booster state,
            // and the two are toggled together.
            if ((gear.Status80 & 0x8000) != 0)
            {
                gear.Status80 &= 0x7fff;
                member.Status84 &= 0x7fff;
            }
            else
            {
                // Switching the booster on also clears Gear status bit 0x0020 and member status
                // bit 0x1000.
                gear.Status7c &= 0xffdf;
                member.Status7c &= 0xefff;
                gear.Status80 |= 0x8000;
                member.Status84 |= 0x8000;
            }
            // Either toggle ends the turn.
            State.Cycle.Completed = State.Cycle.Requested;
            return true;
        }

        /// <summary>Choose End during ITPUT's phase-4 phase, where current actor state is 1 with slot under three.</summary>
        public bool EndAttack()
        {
            if (!PlayerCanAct || State.RemainingAp <= 0) { return false; }
            // At least one AP must remain. Before formation commitment, End is accepted only for a
            // mounted player after its first Gear input.
            if (!State.FormationCommitted && (State.Cycle.Slot is < 0 or >= 3
                    || !State[State.Cycle.Slot].Mounted || State.GearStep == 0)) { return false; }
            var actor = State[State.Cycle.Slot];
            if (!actor.Filled || actor.Hp <= 0) { return false; }
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Return) { Home = actor.Home });
            var queue = State.Queue;
            queue.ExpectedActor = actor;
            queue.ExpectedProgram = BattleProgram.PlayerReturn; queue.Requested++;
            return true;
        }

        /// <summary>
        /// Compute the finished outcome's original award and notice records once victory has
        /// completed its action playback.
        /// </summary>
        public CommandResult PrepareResults()
        {
            // Results are prepared only for a finished victory with an empty queue.
            if (!ReferenceEquals(World.Battle, State) || State.Phase != BattlePhase.Victory || State.Cycle.Stage != TurnStage.Finished
                || State.Queue.Requested != State.Queue.Completed)
            {
                return new CommandResult(false, "Victory has not completed its action playback.");
            }
            return Commands.ExecuteSteps(World, PrepareAwards);
        }

        // Commands 27, 29, 33, 35, 34, 30, 28 in that order.
        private static readonly CommandStep<BramezoWorld, CombatCommand>[] PrepareAwards =
        {
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.AwardResults)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.CommitRewardGold)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.ApplyLevels)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.ApplyUnlocks)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.ApplyApLevels)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.RollDrops)),
            new CommandStep<BramezoWorld, CombatCommand>(new CombatCommand(CombatOperation.PublishNotices)),
        };

        /// <summary>
        /// Deliver the already-computed award and notice records in original command order.
        /// </summary>
        public CommandResult DeliverResults()
        {
            BattleRewards rewards = State.Rewards;
            // Every preparation stage must have reported completion.
            if (!ReferenceEquals(World.Battle, State) || !rewards.Ready || !rewards.LevelsApplied
                || !rewards.UnlocksApplied || !rewards.ApLevelsApplied || !rewards.DropsReady || !rewards.NoticesReady)
            {
                return new CommandResult(false, "The original result stages have not completed.");
            }
            return Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.DeliverResults, Categories: _rewardCategories));
        }

        /// <summary>Run the original finished-cycle scheduler action once all result output is present.</summary>
        public CommandResult FinalizeResults()
        {
            // True here means result delivery is not complete, and finalization is refused.
            bool outcome = !ReferenceEquals(World.Battle, State)
                || State.Cycle.Stage != TurnStage.Finished
                || State.Queue.Requested != State.Queue.Completed
                || State.Queue.Playback.AwaitingPlayback;
            if (!outcome)
            {
                switch (State.Phase)
                {
                    // Defeat and escape have no reward delivery to wait for.
                    case BattlePhase.Defeat:
                    case BattlePhase.Escaped:
                        break;
                    case BattlePhase.Victory:
                        // A victory needs its rewards either delivered or cancelled.
                        outcome = !State.Rewards.Delivered && !State.Rewards.Cancelled;
                        break;
                    default:
                        outcome = true;
                        break;
                }
            }
            if (outcome) { return new CommandResult(false, "The current outcome has not completed result delivery."); }
            return Commands.ExecuteImmediate(World, new CombatCommand(CombatOperation.FinalizeResults));
        }

        /// <summary>Attempt original escape for the current player actor.</summary>
        public CommandResult Escape()
        {
            if (!PlayerCanAct)
            {
                return new CommandResult(false, "No current player turn can attempt escape.");
            }
            return Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.AttemptEscape, Attacker: State[State.Cycle.Slot]));
        }
        private void LoadSpecialOptions(int slot, BattleParticipant actor,
            JsonElement records, JsonElement options)
        {
            // The table must have exactly four entries, and a slot's table can be loaded only
            // once.
            if (options.GetArrayLength() != 4 || _specialOptions[slot] is not null)
                throw new ArgumentException("Invalid original Special Option table.");
            var result = new GearSpecialOption?[4];
            GearState gear = actor.Character.Gear;
            for (int index = 0; index < 4; index++)
            {
                JsonElement option = options[index];
                // A null entry leaves a gap at that option.
                if (option.ValueKind == JsonValueKind.Null) continue;
                int record = option.GetProperty("record").GetInt32();
                int animation = option.GetProperty("animation").GetInt32();
                int descriptor = option.GetProperty("descriptor").GetInt32();
                int cost = option.GetProperty("cost").GetInt32();
                int disable = option.GetProperty("disable").GetInt32();
                // An entry without an installed property counts as installed.
                bool installed = !option.TryGetProperty("installed", out JsonElement install)
                    || install.GetBoolean();
                // The option index must match its position and the record must be 37 + index, so
                // option 2 uses record 39. Cost, disable and descriptor must fit in 16 bits. An
                // installed option also needs a present record and a descriptor that uses only
                // bits 0xf003, with its low two bits not both set.
                if (option.GetProperty("option").GetInt32() != index
                    || record != 37 + index || (uint)cost > ushort.MaxValue
                    || (uint)disable > ushort.MaxValue
                    || (uint)descriptor > ushort.MaxValue || animation < 0
                    || installed && ((uint)record >= (uint)records.GetArrayLength()
                        || records[record].ValueKind == JsonValueKind.Null
                        || (descriptor & ~0xf003) != 0
                        || (descriptor & 3) == 3))
                    throw new ArgumentException("Invalid original Special Option definition.");
                // Option 0's cost is recomputed from the Gear through FrameRepairCost.
                if (index == 0)
                {
                    cost = GearSpecialOptions.FrameRepairCost(gear.MaxHp,
                        gear.SpecialOptions, gear.Id, cost);
                }
                result[index] = new GearSpecialOption(index, record, animation, descriptor,
                    cost, disable, installed);
            }
            _specialOptions[slot] = result;
        }

        /// <summary>Menu 24's four virtual options supplied by the active member's Gear sub-record.</summary>
        public ReadOnlySpan<GearSpecialOption?> SpecialOptions =>
            State.Cycle.Slot is >= 0 and < 3
            && State[State.Cycle.Slot].Mounted
            && _specialOptions[State.Cycle.Slot] is { } options ? options : default;

        /// <summary>Whether command 16's backward scan identifies an option (801f2844/9a50).</summary>
        public bool SpecialOptionListed(int option)
        {
            ReadOnlySpan<GearSpecialOption?> options = SpecialOptions;
            if ((uint)option >= 4 || options.IsEmpty
                || options[option] is not { } value) return false;
            var actor = State[State.Cycle.Slot];
            return GearSpecialOptions.Listed(actor.Character.GearCommandFlags,
                actor.Character.CommandsEnabled, value.Disable, option);
        }

        /// <summary>Open menu 24 only while its target is a mounted row member (801f3b34·case 24).</summary>
        public bool OpenSpecialOptions()
        {
            if (!PlayerCanAct || !State.Controls.Ready || !State.Controls.SpecialCommand
                || State.Selection.Stage != BattleSelectionStage.Idle
                || !State[State.Cycle.Slot].Mounted) return false;
            var selection = State.Selection;
            selection.Kind = BattleSelectionKind.SpecialOptions;
            selection.Stage = BattleSelectionStage.List;
            selection.Cursor = selection.Scroll = selection.Counter = 0;
            selection.Pointer = 4; selection.Target = -1; selection.Revision++;
            State.Controls.Ready = false;
            return true;
        }

        private bool SpecialOptionListButtons(int direction, bool confirm, bool cancel)
        {
            BattleSelection selection = State.Selection;
            BattleControls controls = State.Controls;
            // Only directions 1 and 3 move the list cursor, and a move that leaves it in place
            // reports no change.
            if (direction == 1 || direction == 3)
            {
                int next = GearSpecialOptions.Move(selection.Cursor, direction);
                if (next == selection.Cursor) return false;
                selection.Cursor = next;
                selection.Revision++;
                return true;
            }
            if (cancel)
            {
                selection.Stage = BattleSelectionStage.Idle; controls.Ready = true;
                // Cancel returns to menu 24.
                controls.Menu = 24; selection.Revision++;
                return true;
            }
            if (!confirm || !SpecialOptionAccepted(selection.Cursor, out GearSpecialOption option))
            {
                // Only refused confirms are counted.
                if (confirm) SpecialOptionRefusals++;
                return false;
            }
            CommandResult result = Commands.ExecuteImmediate(World, new CombatCommand(
                CombatOperation.SelectAbilityTargets, Attacker: State[State.Cycle.Slot], Mask: option.Descriptor));
            if (!result.Succeeded) throw new InvalidOperationException(result.Error);
            selection.Technique = option.Option;
            selection.Descriptor = option.Descriptor;
            selection.Target = State.AbilityTargets.Default;
            if (selection.Target < 0) return false;
            selection.Stage = BattleSelectionStage.Targeting;
            selection.Revision++;
            return true;
        }

        /// <summary>Confirms that the fuel/list preflight refused.</summary>
        public int SpecialOptionRefusals { get; private set; }

        private bool SpecialOptionAccepted(int cursor, out GearSpecialOption option)
        {
            option = default;
            ReadOnlySpan<GearSpecialOption?> options = SpecialOptions;
            if ((uint)cursor >= 4 || options.IsEmpty
                || options[cursor] is not { } value) return false;
            var actor = State[State.Cycle.Slot];
            GearState gear = actor.Character.Gear;
            if (!GearSpecialOptions.Accepts(gear.Fuel, value.Cost, SpecialOptionListed(cursor)))
                return false;
            // An uninstalled option raises only after it has passed fuel and list acceptance.
            if (!value.Installed)
                throw new InvalidOperationException(
                    $"Special Option {cursor} (Gear {actor.Character.Gear.Id} record {value.Record}) is not converted; reinstall after its record kind and drawing convert.");
            // Fuel is consumed only when CommitSpecialOption commits the option. Target
            // navigation and refusal paths leave the reserve intact.
            option = value;
            return true;
        }

        private bool CommitSpecialOption(int mask)
        {
            BattleSelection selection = State.Selection;
            int slot = State.Cycle.Slot;
            // Acceptance is checked again at commit time, against the stored option index and the
            // current fuel.
            if (!SpecialOptionAccepted(selection.Technique, out GearSpecialOption option)) return false;
            GearState gear = State[slot].Character.Gear;
            gear.Fuel = (ushort)(gear.Fuel - option.Cost);
            // A special option uses up the rest of the turn's inputs.
            State.RemainingAp = 0;
            State.PlayerPlan.Add(new BattleAction(BattleActionKind.Attack,
                option.Record, option.Animation, TargetMask: mask));
            selection.CommittedMask = mask;
            selection.Stage = BattleSelectionStage.Committed;
            selection.Revision++;
            State.Controls.TargetMask = 0;
            BattleActionQueue queue = State.Queue;
            queue.ExpectedActor = State[slot];
            queue.ExpectedProgram = BattleProgram.PlayerTechnique;
            queue.Requested++;
            return true;
        }

        /// <summary>What a first physical input does before it becomes an action.</summary>
        public enum FirstMove
        {
            None = 0,
            Row = 1,
            GearRow = 2,
        }
    }
}
