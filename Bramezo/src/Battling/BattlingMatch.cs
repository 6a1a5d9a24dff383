/*
 * Runs a two-fighter match through three program states, chosen by the Program word: Frame drives
 * the fight (1), ReplayFrame replays the round's last ticks (4) and VictoryFrame plays the
 * winner's scene (8). Frame runs every BattlingStage in enum order and then the line effects. The
 * Round stage's RoundState detects a knockout and, 62 frames after the decision, calls Request: a
 * draw goes to 2 and a knockout to 4. ReplayStart rewinds RingIndex so Replay rereads the recorded
 * slots. Request(8) restores snapshots for the victory scene, whose end or a button press requests
 * 2. StartRound must run before Frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Bramezo.Battling;

/// <summary>
/// A two-player match of Battling: round setup, the fight frame's stage order, the
/// round decision, the replay of the round's last ticks and the victory scene.
/// </summary>
public sealed partial class BattlingMatch
{
    public readonly BattlingContent Content;
    public readonly BattlingMatchState State;
    public readonly BattlingFighter First, Second;
    /// <summary>
    /// Shared by the fight, replay and victory cameras. StartRound, Orbit and VictoryStart place it
    /// directly, and UpdateCamera moves it each fight frame.
    /// </summary>
    public readonly BattlingCamera Camera = new();
    public readonly BattlingComputer Computer;
    /// <summary>
    /// Index 0 belongs to the first fighter and index 1 to the second, matching the HUD index that
    /// ResetFighter derives from the PlayerTwo flag. Both entries share the one Computer.
    /// </summary>
    public readonly BattlingOpponentState[] Opponents;
    /// <summary>Program word: 1 = fighting, 4 = replay, 8 = victory scene.</summary>
    public int Program = 1;
    /// <summary>When set, the camera update takes its stale word from the match state.</summary>
    public bool UseRecordFrame = true;
    /// <summary>
    /// Each frame method sets this itself: 192 while fighting, 0x800 during the replay and 512 in
    /// the victory scene.
    /// </summary>
    public int ProjectionDistance = 192;
    /// <summary>
    /// Counts Opponents-stage frames while controls are on, and stops at 179999.
    /// </summary>
    public int MatchClock;
    public int RoundNumber;
    public byte RingIndex;
    public byte Level;
    /// <summary>
    /// Proxies the Computer's own field. Bit 0 of this and of FirstComputer is copied into each
    /// fighter's Computer flag at the start of every fight frame.
    /// </summary>
    public byte SecondComputer { get => Computer.SecondComputer; set => Computer.SecondComputer = value; }
    public int Countdown;
    /// <summary>
    /// Nonzero from the frame a knockout or draw is found. DecidedTicks then counts the RoundState
    /// calls that follow.
    /// </summary>
    public int Decided;
    public int DecidedTicks;
    /// <summary>One round's winner index: 0 first, 1 second, 2 draw.</summary>
    public int Outcome;
    /// <summary>
    /// Frames of RoundState this round. ReplayStart uses it as the number of ring slots to rewind.
    /// </summary>
    public int RoundTicks;
    public int Draws;
    public short FirstWins, SecondWins;
    /// <summary>
    /// Set only for a knockout, from BattlingRules.RoundResult. A draw leaves the value StartRound
    /// gave it.
    /// </summary>
    public byte Result;
    /// <summary>
    /// WinnerPad reads pad two when this is 1 and pad one otherwise.
    /// </summary>
    public byte HumanWinner;
    public byte FirstComputer;
    /// <summary>
    /// Passed to Camera.Update. It keeps its last value while UseRecordFrame is off.
    /// </summary>
    public int CameraStaleY;
    public byte Rounds;
    /// <summary>The per-frame event model, set by the host.</summary>
    public System.Action? Sequence;
    public System.Action<ushort, ushort>? PauseTest;
    public BattlingAnnouncement? Announcement;

    /// <summary>
    /// Loaded into State.ScriptPc by StartEvent each time an event starts.
    /// </summary>
    public const uint EventScript = 0x800910C4;

    /// <summary>
    /// Countdown shared by the replay and the victory scene. The value 255 marks a replay that was
    /// not rewound, and it triggers the record reset and OrbitStart on the replay's first frame.
    /// </summary>
    public int ReplayTimer;
    public int OrbitBase, OrbitSpeed;
    /// <summary>
    /// Taken in ReplayStart with Y forced to 0x100, and put back on the fighters by VictoryStart.
    /// </summary>
    public BattlingVector FirstSnapshot, SecondSnapshot;
    public BattlingVector FirstTopSnapshot, SecondTopSnapshot;
    /// <summary>
    /// Copied from the winner's gear in VictoryStart and used by VictoryCamera and VictoryFrame
    /// every frame.
    /// </summary>
    public int VictoryAngle, VictoryReferenceLift, VictoryCameraLift, VictoryDistance;

    public BattlingMatch(BattlingContent content, BattlingTerrain terrain, int firstGear, int secondGear, uint seed)
    {
        Content = content ?? throw new System.ArgumentNullException(nameof(content));
        // The unsigned casts reject negative indices in the same compare as too-large ones. For
        // example, -1 becomes 0xFFFFFFFF.
        if ((uint)firstGear >= (uint)content.Gears.Length || (uint)secondGear >= (uint)content.Gears.Length)
            throw new System.ArgumentOutOfRangeException(nameof(firstGear));
        // The animation-type array is cloned so that the match's writes to slots 10 and 0x10 never
        // change the shared content array.
        State = new BattlingMatchState(content.Tables, terrain)
        {
            Random = new BattlingRandom(seed),
            MotionSpeed = 256,
            GameKind = 1,
            ProgramState = 1,
            AnimationTypes = (BattlingAnimationType[])content.AnimationTypes.Clone()
        };
        First = Setup(0, content.Gears[firstGear]);
        Second = Setup(1, content.Gears[secondGear]);
        // Each fighter is linked to the other before any rule runs.
        First.Opponent = Second;
        Second.Opponent = First;
        Computer = new BattlingComputer(content.ComputerSequences);
        // Both opponent states share one Computer, so its Level is a single value for both sides.
        // ResetFighter and the Opponents stage copy Level into it.
        Opponents = [new BattlingOpponentState(Computer), new BattlingOpponentState(Computer)];
    }

    private static BattlingFighter Setup(byte index, BattlingGearData gear)
    {
        var fighter = new BattlingFighter(index, gear.Rules) { Body = new BattlingBody(gear) };
        // ResetFighter later keys its HUD readout and opponent slot on this flag.
        if (index == 1) fighter.Flags |= BattlingFighterFlags.PlayerTwo;
        return fighter;
    }

    /// <summary>Resets a fighter at every round start.</summary>
    public void ResetFighter(BattlingFighter fighter)
    {
        // Returns the fighter to its round-start values. The fighter's ControlAngleBase must
        // already be set, because it feeds ControlAngle.
        var gear = fighter.Body.Gear;
        fighter.Position = default;
        fighter.Velocity = default;
        fighter.Impulse = default;
        fighter.Body.ResetScale();
        fighter.RampRise = 16;
        fighter.RampFall = 16;
        fighter.Hp = 300;
        fighter.ShownHp = 300;
        fighter.MaxHp = 300;
        fighter.ShotHeat = 1152;
        fighter.HpBarFlash = 240;
        fighter.Facing = 0;
        fighter.Locomotion = 0;
        fighter.Action = 0;
        fighter.Heat = 0;
        fighter.OverheatDamage = 0;
        fighter.OverheatAlarm = 0;
        fighter.HpBar = 0x7F;
        fighter.PreviousHpBar = 0x7F;
        fighter.DamageTaken = 0;
        fighter.ComboState = 0;
        fighter.Stagger = 0;
        fighter.StaggerLoad = 0;
        fighter.HitStun = 0;
        fighter.DownTimer = 0;
        // Fixed counts: 8 projectiles and 16 volumes are cleared.
        for (int i = 0; i < 8; i++) { fighter.Projectiles[i].Active = 0; fighter.Projectiles[i].Life = 0; }
        for (int i = 0; i < 16; i++) fighter.Volumes[i].State = 0;
        fighter.ClearQueue();
        // 0xFF leaves StartedAnimation different from the Animation value of 0 set just below.
        fighter.StartedAnimation = 0xFF;
        fighter.Animation = 0;
        fighter.StepTimer = 0;
        // Moving is cleared, and ShortBlend and ControlSide are set.
        fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.Moving)
            | BattlingFighterFlags.ShortBlend | BattlingFighterFlags.ControlSide;
        // StartRound's bases of 1024 and -1024 give control angles of 3072 and 1024.
        fighter.ControlAngle = (short)(fighter.ControlAngleBase + 2048);
        fighter.Marks &= ~(BattlingFighterMarks.TrailMask | BattlingFighterMarks.PreviousTrailMask);
        fighter.Flags &= ~BattlingFighterFlags.Injured;
        fighter.MoveSpeed = gear.MoveSpeed;
        fighter.ShotOverheatDamage = 0;
        fighter.BoostOverheatDamage = 0;
        fighter.ShotsFired = 0;
        fighter.AttackPresses = 0;
        fighter.SurfaceTimer = 0;
        fighter.Flags &= ~(BattlingFighterFlags.RestitutionX | BattlingFighterFlags.Guarding | BattlingFighterFlags.Airborne
            | BattlingFighterFlags.RestitutionY | BattlingFighterFlags.Skid);
        fighter.BaseAnimationSpeed = gear.AnimationSpeed;
        fighter.AnimationSpeed = gear.AnimationSpeed;
        fighter.Marks &= ~BattlingFighterMarks.ExtraJumps;
        fighter.ComboEntry = -1;
        State.RestTrail = 1;
        // The PlayerTwo flag picks readout 1 and opponent state 1, and its absence picks 0.
        int hud = (fighter.Flags & BattlingFighterFlags.PlayerTwo) != 0 ? 1 : 0;
        ref var readout = ref State.Readouts[hud];
        readout.ComboState = 0x10;
        readout.StartedName = 0x11;
        readout.Damage = 0;
        readout.StartClock = 0;
        readout.LastClock = 0;
        // Level is copied into the shared Computer before BattlingOpponent.Init reads the opponent
        // state.
        Computer.Level = Level;
        BattlingOpponent.Init(fighter, Opponents[hud], State);
        fighter.ComboLock = 0;
        fighter.HitsTaken = 0;
        fighter.Marks &= ~BattlingFighterMarks.LoadReady;
    }

    public void StartRound()
    {
        // Outcome holds 2 while the fighters are reset, and 0 once setup is done.
        Outcome = 2;
        First.ControlAngleBase = 1024;
        Second.ControlAngleBase = -1024;
        ResetFighter(First);
        ResetFighter(Second);
        // The round-opening camera: a random point around the arena centre.
        ref var rng = ref State.Random;
        // The radius spans 0x800 to 0x27FF. When Next is non-negative, theta spans 1280 to 2815.
        int radius = (rng.Next() & 0x1FFF) + 0x800;
        int theta = rng.Next() % 1536 + 1280;
        // The >>12 divides the product by 4096. A sine of 4096 with radius 2048 puts the eye 2048
        // from the centre at 16384.
        Camera.Eye.X = 16384 + ((BattlingMath.Sin(theta) * radius) >> 12);
        Camera.Eye.Z = 16384 + ((BattlingMath.Cos(theta) * radius) >> 12);
        // Y is negated, giving -1024 to -3071.
        Camera.Eye.Y = -((rng.Next() & 0x7FF) + 0x400);
        Camera.Divisor = 64;
        State.CameraDivisor = 64;
        State.CameraSide = 1;
        Camera.Mirrored = true;
        Camera.Side = -1;
        Decided = 0;
        DecidedTicks = 0;
        Outcome = 0;
        // RoundState checks Countdown before decrementing it. Values 90 to 60 announce Round, 59
        // to 30 announce Ready, and 29 to 1 announce Fight and enable controls. At 0 the countdown
        // stops.
        Countdown = 90;
        RoundTicks = 0;
        State.HitLightLevel = 0;
        Result = 0;
        State.EventRunning = 0;
        State.ControlEnabled = 0;
        // Slot 10 is cleared here and set to (1, 10) by RoundState when the low-HP event starts.
        State.AnimationTypes[10] = new BattlingAnimationType(0, 0);
        RoundNumber++;
        // The fighters start 512 apart on X, at the same Z.
        First.Position = new BattlingVector(16000, 0, 16256);
        Second.Position = new BattlingVector(16512, 0, 16256);
        Program = 1;
        State.ProgramState = 1;
    }

    private byte RoundResult(bool firstWon)
    {
        // Both fighters' HP, with only the first fighter's overheat, press and shot counters.
        // firstWon tells the rules whose round it was.
        var tally = new BattlingRoundTally(First.Hp, First.MaxHp, Second.Hp, Second.MaxHp,
            First.ShotOverheatDamage, First.BoostOverheatDamage, First.AttackPresses, First.ShotsFired);
        return BattlingRules.RoundResult(firstWon, in tally);
    }

    private void Announce(BattlingAnnouncement text)
    {
        // The text is also recorded as an Announce presentation entry, tagged with the round
        // number.
        Announcement = text;
        State.Record(BattlingPresentationKind.Announce, 255, default, (int)text, RoundNumber);
    }

    public void RoundState()
    {
        // Announcement is cleared each frame. The last Announce of the frame wins, so a countdown
        // text replaces a knockout text set earlier in the same frame.
        RoundTicks++;
        Announcement = null;
        // The event starts when either fighter fails HpAbove with 96, HpFloor is nonzero and
        // neither fighter is InZone. StartEvent ignores the call while an event is running.
        if ((!BattlingRules.HpAbove(First.Hp, First.MaxHp, 96) || !BattlingRules.HpAbove(Second.Hp, Second.MaxHp, 96)) &&
            State.HpFloor != 0 && !BattlingOpponent.InZone(First, State) && !BattlingOpponent.InZone(Second, State))
        {
            State.AnimationTypes[10] = new BattlingAnimationType(1, 10);
            StartEvent();
        }
        if (Decided != 0)
        {
            // The post-increment compares the old count. The request first fires on the 62nd
            // RoundState after the decision, and again on each later call.
            if (DecidedTicks++ >= 61)
            {
                // A draw requests program 2. A knockout requests the replay (4), which ReplayStart
                // sets up.
                Request(Outcome == 2 ? 2 : 4);
            }
            Announce(Outcome == 2 ? BattlingAnnouncement.Draw : BattlingAnnouncement.KnockOut);
        }
        else if ((First.Flags & BattlingFighterFlags.KnockedOut) != 0)
        {
            // Both knocked out in one frame: a draw that leaves Result and HumanWinner as they
            // were.
            if ((Second.Flags & BattlingFighterFlags.KnockedOut) != 0)
            {
                // Both down: a draw.
                Decided = 1;
                State.ControlEnabled = 0;
                Outcome = 2;
                Draws++;
            }
            else
            {
                State.ControlEnabled = 0;
                SecondWins++;
                Decided = 1;
                Outcome = 1;
                // HumanWinner is 1 only when the second fighter is not computer-controlled, so the
                // replay reads pad two just for a human winner.
                HumanWinner = (byte)((Second.Flags & BattlingFighterFlags.Computer) == 0 ? 1 : 0);
                Result = RoundResult(false);
            }
        }
        else if ((Second.Flags & BattlingFighterFlags.KnockedOut) != 0)
        {
            Decided = 1;
            State.ControlEnabled = 0;
            Outcome = 0;
            // HumanWinner is 0 for a first-fighter win, whoever controls it.
            HumanWinner = 0;
            FirstWins++;
            Result = RoundResult(true);
        }
        if (Countdown != 0)
        {
            if (Countdown < 30)
            {
                // ProgramState 7 suppresses every countdown text. GameKind 4 shows Practice and
                // Start instead of Round and Ready, and shows no Fight.
                if (State.ProgramState != 7 && State.GameKind != 4) Announce(BattlingAnnouncement.Fight);
                State.ControlEnabled = 1;
            }
            else if (Countdown < 60)
            {
                if (State.ProgramState != 7) Announce(State.GameKind == 4 ? BattlingAnnouncement.Start : BattlingAnnouncement.Ready);
            }
            else if (State.ProgramState != 7) Announce(State.GameKind == 4 ? BattlingAnnouncement.Practice : BattlingAnnouncement.Round);
            Countdown--;
        }
        // Recomputed every frame. UpdateCamera later replaces Bearing and DistanceXZ with the
        // camera's own values when no event is running.
        State.Distance = BattlingMath.Distance(First.Position, Second.Position);
        State.DistanceXZ = BattlingMath.DistanceXZ(First.Position, Second.Position);
        State.Bearing = Content.Arctangent.Atan2(First.Position.X - Second.Position.X, First.Position.Z - Second.Position.Z);
    }

    /// <summary>Starts the match event script once: controls off, computers off,
    /// message and timers reset.</summary>
    public void StartEvent()
    {
        // Runs once per event, until something clears EventRunning.
        if (State.EventRunning != 0) return;
        State.ScriptPc = EventScript;
        State.ScriptWait = 0;
        First.StickMagnitude = 0;
        Second.StickMagnitude = 0;
        First.Flags &= ~BattlingFighterFlags.Hurt;
        Second.Flags &= ~BattlingFighterFlags.Hurt;
        State.EventRunning = 1;
        State.ControlEnabled = 0;
        // These are copied into the fighters' Computer flags at the next ProjectilesFirst stage.
        FirstComputer = 0;
        SecondComputer = 0;
        State.EventPhase = 0;
        State.Message = 0;
        State.MessageShown = 0;
        State.EventTimers[0] = 1;
        State.EventTimers[1] = 1;
        State.EventTimers[2] = 1;
        Second.Stagger = 0;
        First.Stagger = 0;
    }

    /// <summary>
    /// Runs every stage of one fight frame in order, then the effects step.
    /// </summary>
    public void Update(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        // Stages run in the enum's numeric order, from ProjectilesFirst through value 25. The enum
        // values therefore fix the frame's order, and Run's switch order does not.
        for (var stage = BattlingStage.ProjectilesFirst; (int)stage <= 25; stage++)
            Run(stage, samples);
        // Comes after all stages, so the lines queued this frame are all moved to the drawn list.
        EffectsStep();
    }

    public void Run(BattlingStage stage, System.ReadOnlySpan<BattlingPadSample> samples)
    {
        // Update calls this once for each stage, and it can also be called for a single stage.
        var state = State;
        switch (stage)
        {
            case BattlingStage.ProjectilesFirst:
                // This runs first, so every later stage writes records into this frame's ring
                // slot.
                AdvanceRing();
                // Bit 0 of the computer byte is shifted to flag bit 6, where this line places the
                // Computer flag. The old flag bit is masked out first.
                First.Flags = (First.Flags & ~BattlingFighterFlags.Computer) | (BattlingFighterFlags)((FirstComputer & 1) << 6);
                Second.Flags = (Second.Flags & ~BattlingFighterFlags.Computer) | (BattlingFighterFlags)((SecondComputer & 1) << 6);
                BattlingAttackRules.Projectiles(First, state);
                break;
            case BattlingStage.ProjectilesSecond:
                BattlingAttackRules.Projectiles(Second, state);
                break;
            case BattlingStage.Reset:
                BattlingFighterRules.Reset(First, state);
                BattlingFighterRules.Reset(Second, state);
                // Cleared after both fighters' Reset rule, ahead of the hit stages.
                state.HitLightLevel = 0;
                break;
            case BattlingStage.HitsFirst: BattlingAttackRules.HitResolution(First, state); break;
            case BattlingStage.HitsSecond: BattlingAttackRules.HitResolution(Second, state); break;
            case BattlingStage.Input:
                // While controls are off, the samples are dropped. Otherwise each sample is fed in
                // order, first fighter then second, after PauseTest sees both pads' presses.
                if (state.ControlEnabled != 0)
                    foreach (var sample in samples)
                    {
                        PauseTest?.Invoke(sample.First.Pressed, sample.Second.Pressed);
                        BattlingFighterRules.Input(First, state, sample.First);
                        BattlingFighterRules.Input(Second, state, sample.Second);
                    }
                break;
            case BattlingStage.Opponents:
                if (state.ControlEnabled != 0)
                {
                    if (MatchClock != 179999) MatchClock++;
                    Computer.Level = Level;
                    // In practice (GameKind 4), only the second fighter gets an opponent step, and
                    // the break leaves the first fighter unstepped.
                    if (state.GameKind == 4) { BattlingOpponent.Practice(Second, Opponents[1], state); break; }
                    BattlingOpponent.Step(First, Opponents[0], state);
                    BattlingOpponent.Step(Second, Opponents[1], state);
                }
                break;
            case BattlingStage.Pending:
                // Once the round is decided, the sticks are zeroed and the queues emptied every
                // frame, so later stages see no commands.
                if (Decided != 0)
                {
                    First.StickMagnitude = 0;
                    Second.StickMagnitude = 0;
                    First.ClearQueue();
                    Second.ClearQueue();
                }
                break;
            case BattlingStage.Round: RoundState(); break;
            case BattlingStage.TimersFirst: BattlingFighterRules.Timers(First, state); break;
            case BattlingStage.TimersSecond: BattlingFighterRules.Timers(Second, state); break;
            case BattlingStage.CommandsFirst:
                BattlingFighterRules.Commands(First, state);
                break;
            case BattlingStage.CommandsSecond:
                BattlingFighterRules.Commands(Second, state);
                break;
            case BattlingStage.VelocityFirst: BattlingFighterRules.Velocity(First, state); break;
            case BattlingStage.VelocitySecond: BattlingFighterRules.Velocity(Second, state); break;
            case BattlingStage.GroundSecond: BattlingFighterRules.Ground(Second, state); break;
            case BattlingStage.GroundFirst: BattlingFighterRules.Ground(First, state); break;
            case BattlingStage.Push: BattlingFighterRules.Push(First, Second, state); break;
            case BattlingStage.Model:
                // The event model runs only while the event is raised.
                if (state.EventRunning != 0) Sequence?.Invoke();
                break;
            case BattlingStage.AnimationFirst: BattlingAttackRules.AnimationClock(First, Content, state.AnimationTypes); break;
            case BattlingStage.AnimationSecond: BattlingAttackRules.AnimationClock(Second, Content, state.AnimationTypes); break;
            case BattlingStage.Replay:
                // Each fighter's guard, hurt and knockout bits go into this frame's ring record.
                RecordFlags(First);
                RecordFlags(Second);
                break;
            case BattlingStage.BodyFirst: BattlingAttackRules.BodyPoints(First, state); break;
            case BattlingStage.BodySecond: BattlingAttackRules.BodyPoints(Second, state); break;
            case BattlingStage.EventsFirst: BattlingAttackRules.Events(First, state, Content, First.AnimationFrame, First.FramesAdvanced); break;
            case BattlingStage.EventsSecond: BattlingAttackRules.Events(Second, state, Content, Second.AnimationFrame, Second.FramesAdvanced); break;
        }
    }

    /// <summary>Updates the fight camera unless an event is running.</summary>
    public void UpdateCamera()
    {
        // The camera is left alone while an event runs. The Bearing and DistanceXZ from RoundState
        // then stay as they are.
        if (State.EventRunning != 0) return;
        Camera.Divisor = State.CameraDivisor;
        // With UseRecordFrame off, CameraStaleY keeps whatever value was last stored in it.
        if (UseRecordFrame) CameraStaleY = State.StaleWord;
        Camera.Update(First.Position, Second.Position, State.Terrain, Content.Arctangent, CameraStaleY);
        // The camera's results are written back into the match state for the other rules to read.
        State.CameraDivisor = Camera.Divisor;
        State.CameraSide = (byte)(Camera.Mirrored ? 1 : 0);
        State.Bearing = Camera.Bearing;
        State.DistanceXZ = Camera.DistanceXZ;
    }

    public void Traverse()
    {
        First.Body.Traverse(First.Facing);
        Second.Body.Traverse(Second.Facing);
    }

    public void Frame(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        // Only program state 1 is allowed here, so the host must switch to ReplayFrame or
        // VictoryFrame after a Request.
        if (Program != 1) throw new System.InvalidOperationException("The Battling fight frame runs in program state 1 only.");
        State.FrameCounter++;
        ProjectionDistance = 192;
        Update(samples);
        // Update can change Program through RoundState. The camera is then skipped for that frame.
        if (Program == 1) UpdateCamera();
        Traverse();
    }

    /// <summary>The per-frame render copy of the line queue, then the tether.</summary>
    private void EffectsStep()
    {
        // The lines queued since the last call become the drawn set. The tether added below goes
        // into the emptied queue, so it is drawn after the next call.
        State.DrawnLines.Clear();
        State.DrawnLines.AddRange(State.Lines);
        State.Lines.Clear();
        if (State.Tether != 0) RubberBand(First.BodyCentre, Second.BodyCentre);
    }

    /// <summary>The three-strand tether, each strand jittered, alternate segments
    /// coloured differently.</summary>
    private void RubberBand(BattlingVector from, BattlingVector to)
    {
        // Integer division splits the span into seven steps. The remainder is dropped, which is
        // why the last segment ends exactly at `to`. For example, dx is 100 for a span of 703.
        int dx = (to.X - from.X) / 7, dy = (to.Y - from.Y) / 7, dz = (to.Z - from.Z) / 7;
        ref var rng = ref State.CosmeticRandom;
        for (int strand = 0; strand < 3; strand++)
        {
            var prev = from;
            var correction = from;
            for (int i = 0; i < 7; i++)
            {
                prev.X += dx; prev.Y += dy; prev.Z += dz;
                // For a non-negative Next, the jitter is -32 to 31 on each axis. prev itself stays
                // unjittered, so the offsets do not accumulate.
                var jittered = new BattlingVector(prev.X + rng.Next() % 64 - 32, prev.Y + rng.Next() % 64 - 32, prev.Z + rng.Next() % 64 - 32);
                bool odd = (i & 1) != 0;
                // The queue is capped at 100 lines. One tether adds at most 21: 3 strands of 7
                // segments.
                if (State.Lines.Count < 100)
                    State.Lines.Add(new BattlingLine(correction, i == 6 ? to : jittered, 255, (byte)(odd ? 255 : 0), (byte)(odd ? 255 : 0)));
                correction = jittered;
            }
        }
    }

    /// <summary>Both fighters take the ring's current index, then the ring advances.</summary>
    private void AdvanceRing()
    {
        // RingIndex is a byte, so it wraps from 255 to 0.
        int index = RingIndex;
        First.Current = First.Next = (byte)index;
        Second.Current = Second.Next = (byte)index;
        RingIndex = (byte)(index + 1);
    }

    /// <summary>Writes the hurt, knockout and guard bits into the fighter's current
    /// replay record.</summary>
    private static void RecordFlags(BattlingFighter fighter)
    {
        ref var r = ref fighter.CurrentRecord;
        var flags = (int)fighter.Flags;
        // Mask 0x9FFF clears record bits 13 and 14 and keeps the twelve-bit facing, the 0x1000
        // reset marker and bit 15. Flag value 0x8000 lands on 0x2000 and flag value 0x800000 lands
        // on 0x4000. RestoreFlags reads these back as Hurt and KnockedOut, so the shifts must
        // match those flag values.
        r.Word = (ushort)((r.Word & 0x9FFF) | ((flags >> 2) & 0x2000) | ((flags >> 9) & 0x4000));
        // RestoreFlags restores this as Guarding, so flag value 4 must be Guarding's.
        r.Guard = (byte)((flags & 4) != 0 ? 1 : 0);
    }

    public void Request(int state)
    {
        // Only 4 and 8 run setup. Any other value just stores the program word.
        Program = state;
        if (state == 4) ReplayStart(RoundTicks);
        if (state == 8) VictoryStart();
    }

    private void ReplayStart(int ticks)
    {
        // For a short round, the ring is rewound by the tick count. For example, 100 ticks at
        // RingIndex 40 gives 196 after byte wrap, and the timer starts at 98. Longer rounds keep
        // the index and use timer 255.
        if (ticks < 255)
        {
            ReplayTimer = ticks - 2;
            RingIndex = (byte)(RingIndex - ticks);
        }
        else
        {
            ReplayTimer = 255;
        }
        FirstSnapshot = First.Position;
        SecondSnapshot = Second.Position;
        FirstTopSnapshot = First.BodyTop;
        SecondTopSnapshot = Second.BodyTop;
        // The victory scene puts all four snapshots at height 0x100.
        FirstSnapshot.Y = SecondSnapshot.Y = FirstTopSnapshot.Y = SecondTopSnapshot.Y = 0x100;
    }

    /// <summary>One replay frame: the recorded fighters, then the orbital camera.</summary>
    public void ReplayFrame(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        State.FrameCounter++;
        ProjectionDistance = 0x800;
        Replay(samples);
        // Replay may have called Request(8). The orbit is then skipped, since VictoryStart has
        // already placed the camera.
        if (Program != 8) Orbit(smooth: true);
        Traverse();
    }

    private void Replay(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        // Unlike AdvanceRing, Next is the following slot, so each frame reads the current record
        // and the next one.
        int index = RingIndex;
        RingIndex = (byte)(index + 1);
        foreach (var fighter in new[] { First, Second })
        {
            fighter.Current = (byte)index;
            fighter.Next = (byte)(index + 1);
        }
        // Only for the un-rewound replay: the next record is forced to reset and rewind the body
        // with a one-frame blend.
        if (ReplayTimer == 255) foreach (var f in new[] { First, Second })
            {
                ref var r = ref f.NextRecord;
                r.Word |= 0x1000;
                r.Blend = 1;
                r.Frames = 1;
            }
        BattlingAttackRules.Projectiles(First, State);
        BattlingAttackRules.Projectiles(Second, State);
        BattlingFighterRules.Reset(First, State);
        BattlingFighterRules.Reset(Second, State);
        foreach (var f in new[] { First, Second }) { f.PreviousBodyTop = f.BodyTop; f.PreviousBodyTopW = f.BodyTopW;
            f.PreviousPosition = f.Position; f.PreviousPositionW = f.PositionW; }
        State.HitLightLevel = 0;
        // Divisors of 2 or more drop to 1 during the replay.
        if (State.CameraDivisor >= 2)
            State.CameraDivisor = 1;
        var (shownPad, orbitPad) = WinnerPad(samples);
        // A 0x20 press by the winner skips to the victory scene. Held 0x8000 or 0x2000 turns the
        // orbit by 32 per frame.
        if ((shownPad & 0x20) != 0) Request(8);
        if ((orbitPad & 0x8000) != 0) OrbitBase += 32;
        if ((orbitPad & 0x2000) != 0) OrbitBase -= 32;
        ReadRecord(First);
        ReadRecord(Second);
        // The terrain's surface class at each replayed position is stored in the flag bits from 29
        // up.
        foreach (var fighter in new[] { First, Second })
            fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.SurfaceMask) |
                (BattlingFighterFlags)(State.Terrain.SurfaceClass(fighter.Position.X, fighter.Position.Z) << 29);
        RestoreFlags(First);
        RestoreFlags(Second);
        BattlingAttackRules.BodyPoints(First, State);
        BattlingAttackRules.BodyPoints(Second, State);
        BattlingAttackRules.HitResolution(First, State);
        BattlingAttackRules.HitResolution(Second, State);
        EffectsStep();
        // OrbitStart runs only on the first frame of a 255-tick replay.
        if (ReplayTimer == 255) OrbitStart();
        // VictoryStart sets the timer to 150, and the decrement below brings it to 149, the value
        // VictoryFrame treats as its first frame. The same holds after a skip at the 0x20 press.
        if (ReplayTimer == 0) Request(8);
        ReplayTimer--;
    }

    /// <summary>Reads the fighter's current and next replay records: position, facing
    /// (the record's twelve-bit angle sign-extended), animation, an optional body reset
    /// and rewind, the animation events and the playback blend.</summary>
    private void ReadRecord(BattlingFighter fighter)
    {
        ref var curr = ref fighter.CurrentRecord;
        ref var next = ref fighter.NextRecord;
        fighter.Position = new BattlingVector(curr.X, curr.Y, curr.Z);
        fighter.Animation = next.Animation;
        // The shift pair sign-extends the 12-bit angle: 0xFFF gives -1 and 0x800 gives -2048.
        fighter.Facing = ((curr.Word & 0xFFF) << 20) >> 20;
        var body = fighter.Body;
        if ((next.Word & 0x1000) != 0)
        {
            body.ResetParts();
            body.Rewind(next.Animation);
        }
        BattlingAttackRules.Events(fighter, State, Content, body.Counter, next.Frames);
        // A zero blend leaves the body unstepped.
        if (next.Blend != 0) body.Step(next.Frames, next.Blend);
    }

    /// <summary>The winning human's pad over the frame's samples: the presses and the held
    /// buttons, each gathered from every sample. HumanWinner 1 reads pad two, anything else pad
    /// one.</summary>
    private (ushort Pressed, ushort Held) WinnerPad(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        ushort pressed = 0, held = 0;
        foreach (var sample in samples)
        {
            // The presses and held bits from every sample of the frame are combined with OR.
            BattlingPad pad = HumanWinner == 1 ? sample.Second : sample.First;
            pressed |= pad.Pressed;
            held |= pad.Held;
        }
        return (pressed, held);
    }

    /// <summary>Restores the guard, hurt and knockout bits from the current record.</summary>
    private static void RestoreFlags(BattlingFighter fighter)
    {
        ref var record = ref fighter.CurrentRecord;
        fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.Guarding) |
            ((record.Guard & 1) != 0 ? BattlingFighterFlags.Guarding : 0);
        fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.Hurt) |
            ((record.Word & 0x2000) != 0 ? BattlingFighterFlags.Hurt : 0);
        fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.KnockedOut) |
            ((record.Word & 0x4000) != 0 ? BattlingFighterFlags.KnockedOut : 0);
    }

    /// <summary>Rolls the orbit's base angle and speed, then places the camera.</summary>
    private void OrbitStart()
    {
        ref var r = ref State.Random;
        OrbitBase = r.Next();
        // For a non-negative Next, the speed is 4 to 15 per tick, and its sign is then chosen at
        // random.
        OrbitSpeed = r.Next() % 12 + 4;
        if ((r.Next() & 1) != 0) OrbitSpeed = -OrbitSpeed;
        Orbit(smooth: false);
    }

    private void Orbit(bool smooth)
    {
        // The lead is the first fighter only when it won. A draw never reaches the replay, because
        // it requests program 2.
        var lead = Outcome == 0 ? First : Second;
        var other = Outcome == 0 ? Second : First;
        int timer = ReplayTimer;
        // mix is 256 at timer 177 and above, 0 at 160 and below, and ramps by 16 per tick in
        // between. At 170 it is 160, putting the target 160/256 of the way from the lead toward
        // the other fighter.
        int mix = timer >= 177 ? 256 : timer < 161 ? 0 : (timer - 160) * 16;
        var target = new BattlingVector(
            lead.Position.X + ((other.Position.X - lead.Position.X) * mix) / 256,
            lead.Position.Y + ((other.Position.Y - lead.Position.Y) * mix) / 256 - 160,
            lead.Position.Z + ((other.Position.Z - lead.Position.Z) * mix) / 256);
        // The reference moves a third of the way toward the target when smoothed.
        var delta = new BattlingVector(target.X - Camera.Reference.X, target.Y - Camera.Reference.Y, target.Z - Camera.Reference.Z);
        // Smoothing divides each axis of the step by 3, with integer truncation.
        if (smooth) { delta.X /= 3; delta.Y /= 3; delta.Z /= 3; }
        Camera.Reference.X += delta.X;
        Camera.Reference.Y += delta.Y;
        Camera.Reference.Z += delta.Z;
        // The angle advances with the timer, so the orbit runs backward as the timer counts down.
        int angle = OrbitBase + timer * OrbitSpeed;
        // The eye circles at radius 3072 around the reference, offset by 6*timer+512 on Y: 1712 at
        // timer 200 and 512 at timer 0.
        var direct = new BattlingVector(
            Camera.Reference.X + ((BattlingMath.Sin(angle) * 3072) >> 12),
            Camera.Reference.Y - (6 * timer + 512),
            Camera.Reference.Z + ((BattlingMath.Cos(angle) * 3072) >> 12));
        // Only the horizontal step goes through the wall slide. Y is set separately from the
        // terrain height.
        var step = new BattlingVector(direct.X - Camera.Eye.X, 0, direct.Z - Camera.Eye.Z);
        BattlingTerrain.WallSlide(Camera.Eye, ref step, 0x3D00, State.StaleWord);
        Camera.Eye.X += step.X;
        Camera.Eye.Z += step.Z;
        int direct2 = State.Terrain.Height(Camera.Eye, false, out _);
        // The eye never sinks below the terrain.
        if (direct2 < direct.Y) direct.Y = direct2;
        Camera.Eye.Y = direct.Y;
    }

    private void VictoryStart()
    {
        // Set to 150, then decremented once more by Replay before the first VictoryFrame.
        ReplayTimer = 150;
        State.MotionSpeed = 256;
        ProjectionDistance = 512;
        First.Position = FirstSnapshot;
        Second.Position = SecondSnapshot;
        First.BodyTop = FirstTopSnapshot;
        Second.BodyTop = SecondTopSnapshot;
        First.PreviousBodyTop = First.BodyTop;
        Second.PreviousBodyTop = Second.BodyTop;
        First.PreviousPosition = First.Position;
        Second.PreviousPosition = Second.Position;
        // Any nonzero Outcome picks the second fighter.
        var winner = Outcome != 0 ? Second : First;
        var gear = winner.Body.Gear;
        VictoryAngle = gear.VictoryAngle;
        VictoryReferenceLift = gear.VictoryReferenceLift;
        VictoryCameraLift = gear.VictoryCameraLift;
        VictoryDistance = gear.VictoryDistance;
        // The reference at the winner, the eye above it and out along a random angle.
        int angle = State.Random.Next();
        Camera.Reference = winner.Position;
        Camera.Eye.Y = winner.Position.Y - 1024 - VictoryCameraLift;
        // The eye starts at four times the victory distance. VictoryCamera then eases it toward
        // one times that distance at the facing-based angle.
        Camera.Eye.X = winner.Position.X + ((BattlingMath.Sin(angle) * 4 * VictoryDistance) >> 12);
        Camera.Eye.Z = winner.Position.Z + ((BattlingMath.Cos(angle) * 4 * VictoryDistance) >> 12);
    }

    /// <summary>The result text lines for the round's outcome.</summary>
    public string[] VictoryLines()
    {
        int kind = State.GameKind;
        // Unknown game kinds give an empty array for a win. A draw always gives the one line,
        // whatever the kind.
        return Outcome == 0
            ? kind switch { 1 => ["YOU WERE VICTORIOUS"], 2 => ["1PLAYER VICTORY"], 3 => ["COM1 VICTORY"], _ => [] }
            : Outcome == 1
                ? kind switch { 1 => ["YOU WERE DEFEATED", $"     BY {Second.Body.Gear.Name}"], 2 => ["2PLAYER VICTORY"], 3 => ["COM2 VICTORY"], _ => [] }
                : ["DRAW GAME"];
    }

    /// <summary>One frame of the victory scene: the winner's loop, the loser's down
    /// pose and the victory camera.</summary>
    public void VictoryFrame(System.ReadOnlySpan<BattlingPadSample> samples)
    {
        State.FrameCounter++;
        ProjectionDistance = 512;
        var winner = Outcome != 0 ? Second : First;
        // Only on the first victory frame: slot 0x10 becomes the gear's loop, or (2, -1) when it
        // has none, and both fighters land at Y 0x100.
        if (ReplayTimer == 149)
        {
            var gear = winner.Body.Gear;
            State.AnimationTypes[0x10] = gear.VictoryLoop != 0 ? new BattlingAnimationType(1, 0x10) : new BattlingAnimationType(2, -1);
            First.Position.Y = Second.Position.Y = First.PreviousPosition.Y = Second.PreviousPosition.Y = 0x100;
        }
        // The Computer flags are cleared every frame, so no opponent logic drives the scene.
        First.Flags &= ~BattlingFighterFlags.Computer;
        Second.Flags &= ~BattlingFighterFlags.Computer;
        BattlingFighterRules.Reset(First, State);
        BattlingFighterRules.Reset(Second, State);
        State.HitLightLevel = 0;
        // A 0x20 press ends the scene early. Either way the rest of this frame still runs after
        // the request.
        if ((WinnerPad(samples).Item1 & 0x20) != 0) Request(2);
        // Pre-decrement from 149 gives 150 frames before the timer reaches -1.
        if (--ReplayTimer == -1) Request(2);
        VictoryCamera(winner);
        // Eye Y is clamped to at most the terrain height minus VictoryCameraLift.
        int direct = State.Terrain.Height(Camera.Eye, false, out _) - VictoryCameraLift;
        if (direct < Camera.Eye.Y) Camera.Eye.Y = direct;
        First.StickMagnitude = 0;
        Second.StickMagnitude = 0;
        First.ClearQueue();
        Second.ClearQueue();
        BattlingFighterRules.Reset(First, State);
        BattlingFighterRules.Reset(Second, State);
        State.HitLightLevel = 0;
        BattlingFighterRules.Velocity(First, State);
        BattlingFighterRules.Velocity(Second, State);
        BattlingFighterRules.Ground(Second, State);
        BattlingFighterRules.Ground(First, State);
        BattlingFighterRules.Push(First, Second, State);
        // The knocked-out fighter is First when its flag is set, and Second otherwise.
        var killed = (First.Flags & BattlingFighterFlags.KnockedOut) != 0 ? First : Second;
        var survivor = killed == First ? Second : First;
        State.MotionSpeed = 256;
        survivor.AnimationRate = 16;
        survivor.WalkRate = 0;
        // The survivor holds animation 0 until the timer drops below 120, then plays type 0x10,
        // which the first frame set up.
        survivor.Animation = (byte)(ReplayTimer < 120 ? 0x10 : 0);
        survivor.Flags |= BattlingFighterFlags.LeaveAnimation;
        State.MotionSpeed = 256;
        killed.AnimationRate = 16;
        killed.WalkRate = 0;
        // The loser is held on animation 9 with a short blend.
        killed.Animation = 9;
        killed.Flags |= BattlingFighterFlags.LeaveAnimation | BattlingFighterFlags.ShortBlend;
        BattlingAttackRules.AnimationClock(First, Content, State.AnimationTypes);
        BattlingAttackRules.AnimationClock(Second, Content, State.AnimationTypes);
        BattlingAttackRules.BodyPoints(First, State);
        BattlingAttackRules.BodyPoints(Second, State);
        BattlingAttackRules.Events(First, State, Content, First.AnimationFrame, First.FramesAdvanced);
        BattlingAttackRules.Events(Second, State, Content, Second.AnimationFrame, Second.FramesAdvanced);
        Traverse();
    }

    /// <summary>The victory camera: the reference eased toward the winner, the eye
    /// eased beside it along the victory angle, then moved until 512 units clear of
    /// the winner.</summary>
    private void VictoryCamera(BattlingFighter winner)
    {
        BattlingScript.EaseReference(Camera, new BattlingVector(winner.BodyCentre.X, winner.Position.Y - VictoryReferenceLift, winner.BodyCentre.Z), 8, 0);
        int angle = winner.Facing + VictoryAngle;
        BattlingScript.EaseEye(Camera,
            new BattlingVector(
                winner.Position.X + ((BattlingMath.Sin(angle) * VictoryDistance) >> 12),
                winner.Position.Y - VictoryCameraLift,
                winner.Position.Z + ((BattlingMath.Cos(angle) * VictoryDistance) >> 12)),
            16, State);
        // Each pass moves the eye 2 units down on both X and Y, until it is 512 or more from the
        // winner's position.
        while (BattlingMath.Distance(Camera.Eye, winner.Position) < 512)
        {
            Camera.Eye.Y -= 2;
            Camera.Eye.X -= 2;
        }
    }
}
