/*
 * Runs one fighter's per-frame rules in a two-fighter match: pad input becomes a command queue and
 * four directional ramps, timers settle HP and heat, queued commands become animations and
 * actions, and those feed velocity, ground contact and the push between fighters. The methods
 * share no state of their own; everything passes through BattlingFighter fields and flag bits, and
 * sounds, effects and rumble only go out as records appended to the match. Input fills the queue
 * and ramps that Commands pops into Action, StickMagnitude and GroundSpeed, which Velocity turns
 * into Velocity before Ground applies it to Position. Velocity copies Position into
 * PreviousPosition before Ground moves it, and Push compares the two, so Push is only meaningful
 * after both have run in the same frame.
 */
namespace Bramezo.Battling;

public static class BattlingFighterRules
{
    /// <summary>
    /// Surface code 1 as Ground writes it: the terrain's surface class shifted left by 29 into the
    /// flag word.
    /// </summary>
    private const BattlingFighterFlags SurfaceLocked = (BattlingFighterFlags)0x20000000;
    /// <summary>
    /// Equal to SurfaceMask, so comparing the masked flags with this value tests that every surface
    /// bit is set.
    /// </summary>
    private const BattlingFighterFlags FlameLocomotionLockMask = BattlingFighterFlags.SurfaceMask;
    /// <summary>
    /// The presentation helpers never play anything themselves; each appends a record to the match,
    /// tagged with the fighter's Index, or with 0xFF and a default anchor for match-wide sounds.
    /// </summary>
    private static void Sound(BattlingMatchState match, int number)
    {
        match.Record(BattlingPresentationKind.Sound, 0xFF, default(BattlingAnchor), number);
    }
    private static void GearSound(BattlingMatchState match, BattlingFighter fighter, int gearEvent, BattlingAnchor anchor, int flag)
    {
        match.Record(BattlingPresentationKind.GearSound, fighter.Index, anchor, gearEvent, flag);
    }
    private static void StopGearSound(BattlingMatchState match, BattlingFighter fighter, int gearEvent)
    {
        match.Record(BattlingPresentationKind.StopGearSound, fighter.Index, default(BattlingAnchor), gearEvent);
    }
    private static void Effect(BattlingMatchState match, BattlingFighter fighter, BattlingAnchor anchor, int effect)
    {
        match.Record(BattlingPresentationKind.Effect, fighter.Index, anchor, effect);
    }
    private static void Rumble(BattlingMatchState match, BattlingFighter fighter, int strength)
    {
        match.Record(BattlingPresentationKind.Rumble, fighter.Index, default(BattlingAnchor), strength);
    }

    /// <summary>
    /// Scales the combo table's damage by the gear's PowerPercent, multiplying before dividing so
    /// small values survive; for example 37 * 80 / 100 = 2960 / 100 = 29, truncated.
    /// </summary>
    private static int MoveDamage(BattlingGearRules gear, int state) => gear.MoveDamage[state] * gear.PowerPercent / 100;

    /// <summary>
    /// The per-frame reset ahead of the hit tests: the restart flag that last frame's reactions,
    /// commands and animation clock raised lasts that one frame, so it is dropped.
    /// </summary>
    public static void Reset(BattlingFighter fighter, BattlingMatchState match)
    {
        fighter.Flags &= ~BattlingFighterFlags.AnimationRestart;
    }

    /// <summary>
    /// Queues command 5 for Commands only when the fighters are within 512 apart, no step is
    /// running, both stand on the ground, and surface code 1 doesn't block a gear without ClassBits
    /// bit 2. Input sets StepLatch right after calling this, so holding the stick in the step range
    /// triggers it once.
    /// </summary>
    public static void QuickStep(BattlingFighter fighter, BattlingMatchState match)
    {
        if (match.DistanceXZ > 512 || fighter.Action == 4)
        {
            return;
        }
        // One mask compare requires OnGround set and StepLatch clear together.
        if ((fighter.Flags & (BattlingFighterFlags.StepLatch | BattlingFighterFlags.OnGround)) != BattlingFighterFlags.OnGround
            || (fighter.Opponent.Flags & BattlingFighterFlags.OnGround) == 0)
        {
            return;
        }
        if ((fighter.Flags & FlameLocomotionLockMask) == SurfaceLocked
            && (fighter.Gear.ClassBits & 2) == 0)
        {
            return;
        }
        // Emptying the queue first makes the step the next command popped.
        fighter.ClearQueue();
        fighter.Push(5);
    }

    /// <summary>
    /// Moves a ramp up by rise or down by fall and clamps it to 0..256; for example 240 + 32 = 272
    /// clamps to 256.
    /// </summary>
    private static void DigitalRamp(ref int ramp, bool raise, int rise, int fall)
    {
        if (raise)
        {
            ramp = ramp + rise;
            if (ramp > 256)
            {
                ramp = 256;
            }
        }
        else
        {
            ramp = ramp - fall;
            if (ramp < 0)
            {
                ramp = 0;
            }
        }
    }

    /// <summary>
    /// Like DigitalRamp, but a rising ramp is capped by the stick's deflection instead of 256, so a
    /// half-tilted stick gives a lower ceiling. A raise can also pull a higher ramp down: ramp 200
    /// with deflection 100 becomes 100 after the rise.
    /// </summary>
    private static void AnalogRamp(ref int ramp, bool raise, int deflection, int rise, int fall)
    {
        if (raise)
        {
            ramp = ramp + rise;
            if (deflection < ramp)
            {
                ramp = deflection;
            }
        }
        else
        {
            ramp = ramp - fall;
            if (ramp < 0)
            {
                ramp = 0;
            }
        }
    }

    public static void Input(BattlingFighter fighter, BattlingMatchState match, in BattlingPad pad)
    {
        BattlingFighterTables tables = match.Tables;
        int held = pad.Held;
        int pressed = pad.Pressed;
        // Digital pads get their axis positions from the table by the held bits, so the rest of
        // the method treats both pad kinds alike.
        int digitalX = pad.Analog ? pad.AxisX : tables.DigitalX(pad.Held);
        int digitalY = pad.Analog ? pad.AxisY : tables.DigitalY(pad.Held);
        // Computer-controlled fighters leave before anything changes, so their queue, ramps and
        // flags are never written here.
        if ((fighter.Flags & BattlingFighterFlags.Computer) != 0)
        {
            return;
        }
        // When the camera side and the fighter's ControlSide flag disagree, ControlAngle takes the
        // sign for the camera side, bit 0x20000 follows the camera side's low bit, and BaseFacing
        // and TurnOffset both move by 0x800.
        if (match.CameraSide != (((fighter.Flags & BattlingFighterFlags.ControlSide) != 0) ? 1 : 0))
        {
            fighter.ControlAngle = match.CameraSide != 0
                ? (short)-fighter.ControlAngleBase
                : (short)fighter.ControlAngleBase;
            fighter.Flags = (match.CameraSide & 1) != 0
                ? (BattlingFighterFlags)((uint)fighter.Flags | 0x20000u)
                : (BattlingFighterFlags)((uint)fighter.Flags & ~0x20000u);
            fighter.BaseFacing = fighter.BaseFacing + 0x800;
            fighter.TurnOffset = fighter.TurnOffset + 0x800;
        }
        // Each fresh press queues one command for Commands: 1 and 2 are combo attacks and count
        // AttackPresses, 3 is the shot and counts ShotsFired.
        if ((pressed & 16) != 0)
        {
            fighter.Push(1);
            fighter.AttackPresses++;
        }
        if ((pressed & 32) != 0)
        {
            fighter.Push(2);
            fighter.AttackPresses++;
        }
        if ((pressed & 8) != 0)
        {
            fighter.Push(3);
            fighter.ShotsFired++;
        }
        // Command 4 empties the queue first so it comes out next; Commands lowers Velocity.Y by
        // 140 and sets Locomotion bit 2 for it.
        if ((pressed & 128) != 0)
        {
            fighter.ClearQueue();
            fighter.Push(4);
        }
        // BoostRequested is raised again on every held frame, because Commands clears it each
        // frame the boost is refused or the fighter stands still.
        if ((held & 64) != 0)
        {
            fighter.Flags |= BattlingFighterFlags.BoostRequested;
        }
        if ((pressed & 64) != 0)
        {
            fighter.ClearQueue();
        }
        // ramp starts as the fall rate; holding bit 4 raises the guard and stick flags, empties
        // the queue and makes ramps fall four times faster.
        int ramp = fighter.RampFall;
        if ((held & 4) != 0)
        {
            fighter.Flags |= BattlingFighterFlags.GuardRequested | BattlingFighterFlags.StickHeld;
            fighter.ClearQueue();
            ramp <<= 2;
        }
        else
        {
            // Releasing clears bits 0x38, the three-bit guard phase that Commands counts up, so a
            // new guard starts its count from zero.
            fighter.Flags &= ~(BattlingFighterFlags)0x38;
        }
        BattlingFighterFlags locomotionSurface = fighter.Flags & FlameLocomotionLockMask;
        bool vidraTrait = (fighter.Gear.ClassBits & 4) != 0;
        // Rise is halved when every surface bit is set on gear without ClassBits bit 4, or on
        // surface code 1 with that bit; otherwise it is unchanged.
        int rise = locomotionSurface == FlameLocomotionLockMask && !vidraTrait
            || locomotionSurface == SurfaceLocked && vidraTrait
            ? fighter.RampRise / 2
            : fighter.RampRise;
        // stickHeld is true when the StickHeld flag is clear, and only then can any ramp rise;
        // with the flag set the fall rate shrinks to two thirds, so RampFall 12 becomes 8, or 32
        // when the guard also quadrupled it to 48.
        bool stickHeld = (fighter.Flags & BattlingFighterFlags.StickHeld) == 0;
        if (!stickHeld)
        {
            ramp = (ramp << 1) / 3;
        }
        // Subtraction binds tighter than the shift, so this is (digitalY - 128) * 2: axis 0 gives
        // -256 and axis 255 gives 254.
        int rowH = digitalY - 128 << 1;
        int columnH = digitalX - 128 << 1;
        // stickAngle comes from the raw axes and is only used for the step test at the end;
        // movement uses the ramps instead.
        int stickAngle = tables.Arctangent.Atan2(rowH, columnH) + fighter.ControlAngle;
        // Any of the four bits in 0xF000 selects the digital ramps, one bit per direction, each
        // driven toward 256; otherwise each analog ramp is capped by its own axis deflection.
        if ((held & 0xF000) != 0)
        {
            DigitalRamp(ref fighter.RampUp, (held & 0x1000) != 0 && stickHeld, rise, ramp);
            DigitalRamp(ref fighter.RampDown, (held & 0x4000) != 0 && stickHeld, rise, ramp);
            DigitalRamp(ref fighter.RampLeft, (held & 0x8000) != 0 && stickHeld, rise, ramp);
            DigitalRamp(ref fighter.RampRight, (held & 0x2000) != 0 && stickHeld, rise, ramp);
        }
        else
        {
            // Raw deflection under 48 counts as centred, and an angle of 0 fails the step range
            // test below.
            if (BattlingMath.SquareRoot0(rowH * rowH + columnH * columnH) < 48)
            {
                stickAngle = 0;
            }
            AnalogRamp(ref fighter.RampUp, rowH < 0 && stickHeld, -rowH, rise, ramp);
            AnalogRamp(ref fighter.RampDown, rowH > 0 && stickHeld, rowH, rise, ramp);
            AnalogRamp(ref fighter.RampLeft, columnH < 0 && stickHeld, -columnH, rise, ramp);
            AnalogRamp(ref fighter.RampRight, columnH > 0 && stickHeld, columnH, rise, ramp);
        }
        // Opposing ramps cancel into one vector; with RampUp 200, RampDown 0, RampRight 150 and
        // RampLeft 0 the length is 250, kept, while anything under 48 becomes 0 and anything over
        // 256 is cut to 256.
        int rowG = fighter.RampUp - fighter.RampDown;
        int columnG = fighter.RampRight - fighter.RampLeft;
        int direction = tables.Arctangent.Atan2(columnG, rowG);
        int magnitude = BattlingMath.SquareRoot0(rowG * rowG + columnG * columnG);
        if (magnitude > 256)
        {
            magnitude = 256;
        }
        if (magnitude < 48)
        {
            magnitude = 0;
        }
        fighter.StickMagnitude = magnitude;
        // A zero magnitude leaves MoveDirection at 0 instead of a direction from Atan2.
        fighter.MoveDirection = magnitude == 0 ? 0 : direction + fighter.ControlAngle;
        // Unsigned wrap tests 513 <= (stickAngle & 0xFFF) <= 1535 in one compare: 512 gives -1, a
        // huge unsigned value, so false; 1535 gives 1022, true; 1536 gives 1023, false.
        if ((uint)((stickAngle & 0xFFF) - 513) < 1023u)
        {
            QuickStep(fighter, match);
            fighter.Flags |= BattlingFighterFlags.StepLatch;
        }
        else
        {
            fighter.Flags &= ~BattlingFighterFlags.StepLatch;
        }
    }

    /// <summary>
    /// Charges heat and reports whether the action may go ahead; GameKind 4 and 6 pay nothing and
    /// always succeed. Heat above 4096 is cut back to 4096 and the excess becomes damage at one
    /// point per 20, left in OverheatDamage for Timers to subtract from HP. Example: Heat 4096 plus
    /// cost 32 gives 4128, so damage is 32 / 20 = 1.
    /// </summary>
    public static bool PayHeat(BattlingFighter fighter, BattlingMatchState match, int cost, int kind)
    {
        if (match.GameKind == 4 || match.GameKind == 6)
        {
            return true;
        }
        // Heat is read as unsigned 16 bits before the cost is added; shortRaw keeps the sum so a
        // refusal can restore Heat by subtracting the cost.
        int shortRaw = (ushort)fighter.Heat + cost;
        fighter.Heat = (short)shortRaw;
        if (fighter.Heat <= 4096)
        {
            return true;
        }
        int damage = (fighter.Heat - 4096) / 20;
        // A charge whose damage would take all remaining HP is refused and undone, so overheating
        // alone never knocks a fighter out.
        if (damage >= fighter.Hp)
        {
            fighter.Heat = (short)(shortRaw - cost);
            fighter.OverheatDamage = 0;
            if (match.ProgramState != 4)
            {
                Sound(match, 46);
            }
            return false;
        }
        fighter.Heat = 4096;
        // OverheatDamage is assigned, not added to, so a second charge in the same frame replaces
        // the first's damage before Timers applies it.
        fighter.OverheatDamage = (short)damage;
        // kind 1 adds the damage to the shot total and kind 2 to the boost total; Commands pays
        // boosts with kind 2.
        if (kind == 1)
        {
            fighter.ShotOverheatDamage += damage;
        }
        else if (kind == 2)
        {
            fighter.BoostOverheatDamage += damage;
        }
        return true;
    }

    public static void Timers(BattlingFighter fighter, BattlingMatchState match)
    {
        // Set to 240 when the bar changes and lowered by 16 a frame, it reaches exactly 0 after 15
        // frames.
        if (fighter.HpBarFlash != 0)
        {
            fighter.HpBarFlash -= 16;
        }
        // Locomotion 5 is set on a knockout below, after which no timer, heat or HP rule runs for
        // this fighter.
        if (fighter.Locomotion == 5)
        {
            return;
        }
        // Stagger is capped at 20 before counting down, so KnockDown's 40 lasts at most 20 more
        // frames; at zero flag bit 0x1000 is cleared.
        if (fighter.Stagger > 20)
        {
            fighter.Stagger = 20;
        }
        if (fighter.Stagger != 0)
        {
            fighter.Stagger--;
        }
        else
        {
            fighter.Flags &= ~(BattlingFighterFlags)0x1000;
        }
        if (fighter.StaggerLoad != 0)
        {
            fighter.StaggerLoad--;
        }
        if (fighter.ComboLock != 0)
        {
            fighter.ComboLock--;
        }
        if (fighter.HitStun != 0)
        {
            fighter.HitStun--;
        }
        else
        {
            fighter.ChainHits = 0;
            fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.FlinchMask)
                | BattlingFighterFlags.FlinchRest;
        }
        // StepTimer holds Action at 4 while it runs; Commands sets it to 6, and Action returns to
        // 0 on the first frame it is found at zero.
        if (fighter.StepTimer != 0)
        {
            fighter.Action = 4;
            fighter.StepTimer--;
        }
        else if (fighter.Action == 4)
        {
            fighter.Action = 0;
        }
        if (fighter.DownTimer != 0)
        {
            fighter.DownTimer--;
        }
        // Heat cools by 8 a frame, or by a surface-dependent amount while Locomotion bit 0 shows
        // stick movement: 8 or 2 when every surface bit is set (by gear ClassBits bit 4), 6 on
        // surface code 1 and 4 elsewhere; it never goes below 0.
        if (fighter.Heat != 0)
        {
            int heat = 8;
            if ((fighter.Locomotion & 1) != 0)
            {
                BattlingFighterFlags surface = fighter.Flags & BattlingFighterFlags.SurfaceMask;
                heat = surface == BattlingFighterFlags.SurfaceMask
                    ? ((fighter.Gear.ClassBits & 4) != 0 ? 8 : 2)
                    : surface == SurfaceLocked ? 6 : 4;
            }
            fighter.Heat -= (short)heat;
            if (fighter.Heat < 0)
            {
                fighter.Heat = 0;
            }
        }
        // A downed fighter (Locomotion 4) stands again only when DownTimer runs out; otherwise bit
        // 1 clears once Position.Y is greater than GroundHeight - 48, and bit 0 tracks whether the
        // stick moves.
        if (fighter.Locomotion == 4)
        {
            if (fighter.DownTimer == 0)
            {
                fighter.Locomotion = 0;
                fighter.Action = 0;
            }
        }
        else
        {
            if (fighter.GroundHeight - 48 < fighter.Position.Y)
            {
                fighter.Locomotion &= 253;
            }
            if (fighter.StickMagnitude != 0)
            {
                fighter.Locomotion |= 1;
            }
            else
            {
                fighter.Locomotion &= 254;
            }
        }
        // Held animations end only after they finish and their condition is met: 9 once DownTimer
        // is 0, 15 once the step action ends, 2 once Locomotion bit 1 is set.
        if ((fighter.Flags & BattlingFighterFlags.AnimationFinished) != 0)
        {
            bool releaseHeld = fighter.HeldAnimation switch
            {
                9 => fighter.DownTimer == 0,
                15 => fighter.Action != 4,
                2 => (fighter.Locomotion & 2) != 0,
                _ => false,
            };
            if (releaseHeld)
            {
                fighter.Flags |= BattlingFighterFlags.LeaveAnimation;
            }
        }
        // HP loses this frame's overheat damage and the damage gathered in DamageTaken; both
        // accumulators are cleared further down.
        bool overheat = fighter.OverheatDamage != 0;
        fighter.Hp -= fighter.OverheatDamage;
        fighter.Hp = (short)(fighter.Hp - fighter.DamageTaken);
        if (overheat)
        {
            // The alarm sound repeats every 20 frames while overheating: at 0 it sounds and is set
            // to 20, then counts 19 down to 0 over the next 19 frames.
            if (fighter.OverheatAlarm == 0)
            {
                if (match.ProgramState != 4)
                {
                    Sound(match, 45);
                }
                fighter.OverheatAlarm = 20;
            }
            fighter.OverheatAlarm--;
        }
        else
        {
            fighter.OverheatAlarm = 0;
        }
        // With HpFloor set, the PlayerTwo fighter's HP is lifted to MaxHp * 80 / 256 when HpAbove
        // reports false; MaxHp 1000 gives 312.
        if (match.HpFloor != 0 && !BattlingRules.HpAbove(fighter.Hp, fighter.MaxHp, 80) &&
            (fighter.Flags & BattlingFighterFlags.PlayerTwo) != 0)
        {
            fighter.Hp = (short)(fighter.MaxHp * 80 / 256);
        }
        if (fighter.Hp < 0)
        {
            fighter.Hp = 0;
        }
        if (fighter.ShownHp != fighter.Hp)
        {
            // The bar is HP in 128 steps rounded up, so any HP above 0 shows at least 1 step and 1
            // is shown as 2; Hp 1 of MaxHp 1000 gives (128 + 999) / 1000 = 1, drawn as 2. MaxHp
            // must be nonzero here.
            byte bar = (byte)(((fighter.Hp << 7) + fighter.MaxHp - 1) / fighter.MaxHp);
            fighter.ShownHp = fighter.Hp;
            fighter.PreviousHpBar = fighter.HpBar;
            fighter.HpBar = bar == 1 ? (byte)2 : bar;
            fighter.HpBarFlash = 240;
        }
        fighter.OverheatDamage = 0;
        fighter.DamageTaken = 0;
        // The KnockedOut flag makes this run once per fighter, and GameKind 4 and 6 never knock
        // out. It starts animation 13, lowers Velocity.Y by 80, pushes the fighter along
        // match.Bearing with the sign chosen by side, and drops any pending hit reaction.
        if (match.GameKind != 4 && fighter.Hp == 0 && match.GameKind != 6 &&
            (fighter.Flags & BattlingFighterFlags.KnockedOut) == 0)
        {
            fighter.Animation = 13;
            fighter.StartedAnimation = 0xFF;
            fighter.Locomotion = 5;
            fighter.Action = 0;
            fighter.Flags |= BattlingFighterFlags.LeaveAnimation | BattlingFighterFlags.AnimationRestart;
            fighter.Velocity.Y -= 80;
            int left = BattlingMath.Sin(match.Bearing) >> 9;
            int forward = BattlingMath.Cos(match.Bearing) >> 9;
            if ((fighter.Flags & BattlingFighterFlags.PlayerTwo) != 0)
            {
                fighter.Impulse.X -= left;
                fighter.Impulse.Z -= forward;
            }
            else
            {
                fighter.Impulse.X += left;
                fighter.Impulse.Z += forward;
            }
            fighter.Flags |= BattlingFighterFlags.KnockedOut;
            Rumble(match, fighter, 20);
            fighter.PendingReaction = 0;
        }
    }

    /// <summary>
    /// Adds a horizontal impulse along angle, with a larger shift giving a weaker push: shift 12 is
    /// a quarter of shift 10. Lift only applies while Velocity.Y is at least -139, and the result
    /// is held at -130 or above, so Velocity.Y -100 with lift 100 ends at -130.
    /// </summary>
    public static void Knock(BattlingFighter fighter, int angle, int shift, int lift)
    {
        fighter.Impulse.X += BattlingMath.Sin(angle) >> shift;
        fighter.Impulse.Z += BattlingMath.Cos(angle) >> shift;
        if (fighter.Velocity.Y >= -139)
        {
            fighter.Velocity.Y -= lift;
        }
        if (fighter.Velocity.Y < -130)
        {
            fighter.Velocity.Y = -130;
        }
    }

    /// <summary>
    /// Puts the fighter down for 60 frames and clears TouchedDown so Ground plays the landing sound
    /// and rumble on the next contact; StaggerLoad 40 is what lets a quick follow-up hit trigger
    /// the heavy branch in HitReaction.
    /// </summary>
    public static void KnockDown(BattlingFighter fighter, int angle, int shift, int lift)
    {
        fighter.Animation = 8;
        fighter.StartedAnimation = 0xFF;
        fighter.DownTimer = 60;
        fighter.StaggerLoad = 40;
        fighter.Stagger = 40;
        fighter.Locomotion = 4;
        fighter.Action = 0;
        fighter.Flags = (fighter.Flags | BattlingFighterFlags.AnimationRestart) & ~(BattlingFighterFlags)0x400;
        fighter.Marks &= ~BattlingFighterMarks.TouchedDown;
        Knock(fighter, angle, shift, lift);
    }

    /// <summary>
    /// A second hit at the same height as the current flinch plays animation 7 and clears the
    /// height bits, so the next one at that height plays the normal flinch again and sets them.
    /// </summary>
    private static void Flinch(BattlingFighter fighter, BattlingFighterFlags height, byte animation)
    {
        bool sameHeight = (fighter.Flags & BattlingFighterFlags.FlinchMask) == height;
        fighter.Animation = sameHeight ? (byte)7 : animation;
        fighter.StartedAnimation = 0xFF;
        fighter.Flags = (fighter.Flags | BattlingFighterFlags.AnimationRestart)
            & ~BattlingFighterFlags.FlinchMask;
        if (!sameHeight)
        {
            fighter.Flags |= height;
        }
    }

    /// <summary>
    /// Picks the visible reaction for a pending hit and then applies knockback by PendingReaction.
    /// A downed fighter in animation 9 only switches to 12 and rumbles; a guarding fighter only
    /// rumbles; any other standing hit flinches high or low before the knockback.
    /// </summary>
    public static void HitReaction(BattlingFighter fighter, BattlingMatchState match)
    {
        int loudness = 4;
        fighter.ChainHits++;
        if (fighter.DownTimer != 0)
        {
            if (fighter.Animation == 9)
            {
                fighter.Animation = 12;
                fighter.StartedAnimation = 0xFF;
                fighter.Flags |= BattlingFighterFlags.AnimationRestart;
                Rumble(match, fighter, loudness);
                return;
            }
        }
        else
        {
            if ((fighter.Flags & BattlingFighterFlags.Guarding) != 0)
            {
                Rumble(match, fighter, 2);
                return;
            }
            // The divider lies two thirds of the way from BodyTop.Y to BodyBottom.Y: top 100 and
            // bottom 400 give 300, and a hit with Y under 300 uses FlinchHigh.
            int divider = ((fighter.BodyBottom.Y - fighter.BodyTop.Y) * 2) / 3 + fighter.BodyTop.Y;
            if (fighter.HitPosition.Y < divider)
            {
                Flinch(fighter, BattlingFighterFlags.FlinchHigh, 6);
            }
            else
            {
                Flinch(fighter, BattlingFighterFlags.FlinchLow, 5);
            }
        }
        // The knock angle points from the hit position to the fighter; adding 0x800 reverses it
        // when the fighter is nearer the opponent than the hit point.
        int angle = match.Tables.Arctangent.Atan2(
            fighter.Position.X - fighter.HitPosition.X,
            fighter.Position.Z - fighter.HitPosition.Z);
        BattlingFighter opponent = fighter.Opponent;
        if (BattlingMath.DistanceXZ(in fighter.Position, in opponent.Position) < BattlingMath.DistanceXZ(in fighter.HitPosition, in opponent.Position))
        {
            angle += 0x800;
        }
        // PendingReaction 3 gives a light knock with animation 6, 4 a knockdown, and the other
        // values a plain knock with lift 0 for PendingReaction 2 and 30 for the rest, unless
        // stagger or chaining forces a heavy knockdown.
        int reaction = (fighter.PendingReaction - 1) & 7;
        if (reaction == 2)
        {
            fighter.Animation = 6;
            fighter.StartedAnimation = 0xFF;
            fighter.Flags |= BattlingFighterFlags.AnimationRestart;
            Knock(fighter, angle, 12, 100);
        }
        else if (reaction == 3)
        {
            KnockDown(fighter, angle, 11, 128);
        }
        else if (fighter.StaggerLoad >= 38 || fighter.ChainHits >= 4)
        {
            KnockDown(fighter, angle, 10, 160);
            loudness = 15;
            fighter.Stagger = 0;
            fighter.StaggerLoad = 0;
        }
        else
        {
            Knock(fighter, angle, 10, reaction == 1 ? 0 : 30);
        }
        Rumble(match, fighter, loudness);
    }

    /// <summary>
    /// Lunging attacks add 64 to LungeSpeed, which Velocity spends and decays; a step action sets
    /// Skid instead.
    /// </summary>
    private static void ActionMotion(BattlingFighter fighter, bool lunge)
    {
        if (fighter.Action == 2)
        {
            if (lunge)
            {
                fighter.LungeSpeed += 64;
            }
        }
        else if (fighter.Action == 4)
        {
            fighter.Flags |= BattlingFighterFlags.Skid;
        }
    }

    public static void Commands(BattlingFighter fighter, BattlingMatchState match)
    {
        // A knockout blocks everything, a pending reaction replaces this frame's commands, and
        // stagger throws away queued input.
        if (fighter.Locomotion == 5)
        {
            return;
        }
        if (fighter.PendingReaction != 0)
        {
            HitReaction(fighter, match);
            return;
        }
        if (fighter.Stagger != 0)
        {
            fighter.ClearQueue();
            return;
        }
        bool lunge = false;
        // Reaim lasts one frame; only starting an attack or shot raises it again, which makes
        // Velocity re-aim AttackFacing once.
        fighter.Flags &= ~BattlingFighterFlags.Reaim;
        if (fighter.ComboLock != 0)
        {
            fighter.ClearQueue();
        }
        // A finished animation ends attacks and shots, but not the step, whose Action 4 Timers
        // ends from StepTimer.
        if ((fighter.Flags & BattlingFighterFlags.AnimationFinished) != 0 && fighter.Action != 4)
        {
            fighter.Action = 0;
        }
        // At most one command is popped per frame, and only while idle and not downed; the rest
        // wait in the queue.
        if (fighter.Action == 0 && fighter.Locomotion != 4)
        {
            BattlingGearRules gear = fighter.Gear;
            byte command = fighter.Pop();
            switch (command)
            {
                case 0:
                    fighter.ClearQueue();
                    break;

                case 1:
                case 2:
                    if (fighter.ComboLock != 0)
                    {
                        break;
                    }
                    // The combo state advances even in the air, but with Locomotion bit 1 set no
                    // attack starts.
                    byte combo = match.Tables.NextCombo(fighter.ComboState, command == 1);
                    fighter.ComboState = combo;
                    if ((fighter.Locomotion & 2) != 0)
                    {
                        break;
                    }
                    ref readonly BattlingComboEntry entry = ref gear.Combos[combo];
                    // An entry without an attack ends the combo: input is locked and emptied for
                    // 15 frames.
                    if (entry.Attack == 0)
                    {
                        fighter.ComboLock = 15;
                        fighter.ClearQueue();
                        break;
                    }
                    // Combo attacks map to animations from 19; Attack 3 gives animation 21.
                    fighter.Animation = (byte)(entry.Attack + 18);
                    fighter.StartedAnimation = 0xFF;
                    fighter.Flags |= BattlingFighterFlags.Reaim | BattlingFighterFlags.AnimationRestart;
                    if (entry.Lunge != 0)
                    {
                        lunge = true;
                    }
                    fighter.Action = 2;
                    fighter.ComboEntry = (sbyte)combo;
                    fighter.AttackDamage = MoveDamage(gear, combo);
                    break;

                case 3:
                    // Shots need no combo lock, a nonzero ShotPower and a gear Id other than 41;
                    // in the air they use animation 4.
                    if (fighter.ComboLock != 0 || gear.ShotPower == 0 || gear.Id == 41)
                    {
                        break;
                    }
                    fighter.Animation = (fighter.Locomotion & 2) != 0
                        ? (byte)4
                        : (byte)3;
                    fighter.StartedAnimation = 0xFF;
                    fighter.Flags |= BattlingFighterFlags.Reaim | BattlingFighterFlags.AnimationRestart;
                    lunge = true;
                    fighter.Action = 2;
                    break;

                case 4:
                    if (fighter.DownTimer != 0)
                    {
                        // Returning here also skips the locomotion and boost handling below for
                        // this frame.
                        return;
                    }
                    if ((fighter.Locomotion & 2) != 0)
                    {
                        break;
                    }
                    Effect(match, fighter, BattlingAnchor.BodyTop, 9);
                    fighter.Velocity.Y -= 140;
                    fighter.Locomotion |= 2;
                    StopGearSound(match, fighter, 10);
                    GearSound(match, fighter, 10, BattlingAnchor.BodyTop, 2);
                    break;

                case 5:
                    fighter.Animation = 15;
                    fighter.StartedAnimation = 0xFF;
                    fighter.Flags |= BattlingFighterFlags.AnimationRestart;
                    GearSound(match, fighter, 14, BattlingAnchor.Position, 2);
                    fighter.StepTimer = 6;
                    fighter.Action = 4;
                    break;
            }
        }
        // WalkRate and flag bit 0x4 are rebuilt every frame from the locomotion state below.
        fighter.WalkRate = 0;
        fighter.Flags &= ~(BattlingFighterFlags)0x4;
        switch (fighter.Locomotion)
        {
            case 0:
                fighter.MoveDirection = 0;
                if (fighter.Action == 0)
                {
                    if ((fighter.Flags & BattlingFighterFlags.GuardRequested) != 0)
                    {
                        fighter.Animation = 17;
                        // Bits 3 to 5 count guard frames while idle: 0 to 1, then 1 to 2, and on
                        // the third frame, with the phase at 2, Guarding is set.
                        uint guardPhase = ((uint)fighter.Flags >> 3) & 7;
                        if (guardPhase == 2)
                        {
                            fighter.Flags |= BattlingFighterFlags.Guarding;
                        }
                        else
                        {
                            fighter.Flags = (fighter.Flags
                                & ~(BattlingFighterFlags)0x38)
                                | (BattlingFighterFlags)((guardPhase + 1 & 7) << 3);
                        }
                    }
                    else
                    {
                        fighter.Animation = 0;
                    }
                }
                else
                {
                    ActionMotion(fighter, lunge);
                }
                // Standing forces MoveDirection to 0, so TurnOffset is eased back to 0 by up to
                // 256 a frame.
                fighter.TurnOffset = BattlingMath.Approach(fighter.TurnOffset, fighter.MoveDirection,
                    256, ref match.Random);
                break;

            case 1:
                // A byte, for example StickMagnitude 256 with AnimationSpeed 1024 gives 64.
                fighter.WalkRate = (byte)(fighter.StickMagnitude * fighter.AnimationSpeed / 4096);
                if (fighter.Action == 0)
                {
                    fighter.Animation = 1;
                }
                else
                {
                    ActionMotion(fighter, lunge);
                }
                fighter.TurnOffset = BattlingMath.Approach(fighter.TurnOffset, fighter.MoveDirection,
                    256, ref match.Random);
                // On surface code 1, gear without ClassBits bit 2 can't keep a boost request.
                if ((fighter.Flags & BattlingFighterFlags.SurfaceMask) == SurfaceLocked
                    && (fighter.Gear.ClassBits & 2) == 0)
                {
                    fighter.Flags &= ~BattlingFighterFlags.BoostRequested;
                }
                break;

            case 2:
                fighter.StickMagnitude = 0;
                fighter.LungeSpeed = 0;
                fighter.MoveDirection = 0;
                if (fighter.Action == 0)
                {
                    fighter.Animation = 2;
                }
                break;

            case 3:
                if (fighter.Action == 0)
                {
                    fighter.Animation = 2;
                }
                break;

            case 4:
                fighter.StickMagnitude = 0;
                break;
        }
        // For example StickMagnitude 256, MoveSpeed 64 and AnimationSpeed 4096 give 67108864 >> 16
        // = 1024.
        fighter.GroundSpeed = fighter.StickMagnitude * fighter.MoveSpeed * fighter.AnimationSpeed >> 16;
        // BoostRefused clears only on a frame without a request, and Input raises the request on
        // every held frame, so a refused boost stays off until the button is released. An accepted
        // boost costs 32 heat each frame and doubles speed and walk rate.
        if ((fighter.Flags & BattlingFighterFlags.BoostRequested) == 0)
        {
            fighter.Marks &= ~BattlingFighterMarks.BoostRefused;
        }
        else if (fighter.Action == 0
            && (fighter.Marks & BattlingFighterMarks.BoostRefused) == 0
            && fighter.GroundSpeed > 48
            && fighter.Locomotion != 2
            && fighter.Locomotion != 3)
        {
            if (PayHeat(fighter, match, 32, 2))
            {
                fighter.GroundSpeed <<= 1;
                fighter.WalkRate <<= 1;
            }
            else
            {
                fighter.Flags &= ~BattlingFighterFlags.BoostRequested;
                fighter.Marks |= BattlingFighterMarks.BoostRefused;
            }
            if (match.CameraDivisor >= 2)
            {
                match.CameraDivisor = 1;
            }
        }
        // The request lasts one frame here; standing still or a refusal drops it.
        if (fighter.Locomotion == 0 || (fighter.Marks & BattlingFighterMarks.BoostRefused) != 0)
        {
            fighter.Flags &= ~BattlingFighterFlags.BoostRequested;
        }
    }

    /// <summary>
    /// While TurnOffset is nonzero the base facing snaps straight to the bearing; otherwise it is
    /// eased toward it by up to 256 a frame.
    /// </summary>
    private static void FaceOpponent(BattlingFighter fighter, BattlingMatchState match, int bearing)
    {
        fighter.BaseFacing = fighter.TurnOffset != 0
            ? bearing
            : BattlingMath.Approach(fighter.BaseFacing, bearing, 256, ref match.Random);
    }

    public static void Velocity(BattlingFighter fighter, BattlingMatchState match)
    {
        // These copies are what Push and SelectPushPoint later treat as the positions before
        // Ground moved the fighter.
        fighter.PreviousPosition = fighter.Position;
        fighter.PreviousPositionW = fighter.PositionW;
        fighter.PreviousBodyTop = fighter.BodyTop;
        fighter.PreviousBodyTopW = fighter.BodyTopW;
        int groundSpeed = fighter.GroundSpeed;
        // PlayerTwo aims 0x800 away from match.Bearing.
        int targetBearing = (fighter.Flags & BattlingFighterFlags.PlayerTwo) != 0
            ? match.Bearing + 0x800
            : match.Bearing;
        if (fighter.Locomotion == 0)
        {
            FaceOpponent(fighter, match, targetBearing);
            if (match.CameraDivisor >= 5)
            {
                match.CameraDivisor = 4;
            }
        }
        else if (fighter.Locomotion == 1)
        {
            if (match.DistanceXZ > 256)
            {
                FaceOpponent(fighter, match, targetBearing);
            }
            if (match.CameraDivisor >= 3)
            {
                match.CameraDivisor = 2;
            }
        }
        // A step moves against the facing with speed shrinking with the timer: StepTimer 6 gives
        // -160 and 3 gives -80. Zeroing the ramps stops stick input from before the step from
        // carrying past it.
        if (fighter.Action == 4)
        {
            groundSpeed = -(fighter.StepTimer * 80) / 3;
            fighter.Facing = targetBearing;
            fighter.BaseFacing = targetBearing;
            fighter.TurnOffset = 0;
            fighter.GroundSpeed = 0;
            fighter.RampDown = 0;
            fighter.RampUp = 0;
            fighter.RampLeft = 0;
            fighter.RampRight = 0;
        }
        else
        {
            fighter.Facing = fighter.BaseFacing + fighter.TurnOffset;
        }
        // AttackFacing is re-aimed only on an attack's first frame or in the air, then held.
        // Setting StickHeld keeps Input from raising the ramps during the attack.
        if (fighter.Action == 2)
        {
            if ((fighter.Flags & BattlingFighterFlags.Reaim) != 0
                || (fighter.Locomotion & 2) != 0)
            {
                fighter.AttackFacing = (short)targetBearing;
            }
            fighter.Flags = (fighter.Flags | BattlingFighterFlags.StickHeld)
                & ~(BattlingFighterFlags)0x80000;
            fighter.Facing = fighter.AttackFacing;
        }
        else
        {
            fighter.Flags &= ~(BattlingFighterFlags)0x100;
        }
        // On the ground, horizontal velocity is rebuilt from facing and speed every frame; in the
        // air the previous horizontal velocity carries over.
        if ((fighter.Flags & BattlingFighterFlags.OnGround) != 0)
        {
            int travelFacing = fighter.BaseFacing + fighter.TurnOffset;
            fighter.Velocity.X = -(BattlingMath.Sin(travelFacing) * groundSpeed) >> 12;
            fighter.Velocity.Z = -(BattlingMath.Cos(travelFacing) * groundSpeed) >> 12;
        }
        else
        {
            fighter.Flags &= ~(BattlingFighterFlags)0x80000;
        }
        // Gravity adds 10 to Velocity.Y every frame, and the lifts above subtract from it.
        fighter.Velocity.Y += 10;
        // The lunge only applies at exactly ground height and decays to 160/256 each time: 64, 40,
        // 25, 15.
        if (fighter.LungeSpeed != 0 && fighter.Position.Y == fighter.GroundHeight)
        {
            fighter.LungeSpeed = fighter.LungeSpeed * 160 / 256;
            fighter.Lunge.X = -(BattlingMath.Sin(targetBearing) * fighter.LungeSpeed) >> 12;
            fighter.Lunge.Z = -(BattlingMath.Cos(targetBearing) * fighter.LungeSpeed) >> 12;
            fighter.Velocity.X += fighter.Lunge.X;
            fighter.Velocity.Y += fighter.Lunge.Y;
            fighter.Velocity.Z += fighter.Lunge.Z;
        }
        // Beyond distance 640 with a tether, each axis is pulled 1/48 of the gap toward the
        // opponent.
        if (match.Distance > 640 && match.Tether != 0)
        {
            BattlingFighter opponent = fighter.Opponent;
            fighter.Velocity.X += (opponent.Position.X - fighter.Position.X) / 48;
            fighter.Velocity.Y += (opponent.Position.Y - fighter.Position.Y) / 48;
            fighter.Velocity.Z += (opponent.Position.Z - fighter.Position.Z) / 48;
        }
        // Impulse decays by surface code on the ground: code 0 keeps 255/256, code 2 halves it
        // (512 becomes 256), codes 1 and 3 wipe it, and a downed fighter always keeps 255/256.
        if ((fighter.Flags & BattlingFighterFlags.OnGround) != 0)
        {
            int remaining;
            switch ((uint)fighter.Flags >> 29 & 3)
            {
                case 0:
                    remaining = 255;
                    break;
                case 2:
                    remaining = 128;
                    break;
                default:
                    remaining = 0;
                    break;
            }
            if (fighter.Locomotion == 4)
            {
                remaining = 255;
            }
            fighter.Impulse.X = fighter.Impulse.X * remaining / 256;
            fighter.Impulse.Z = fighter.Impulse.Z * remaining / 256;
        }
        fighter.Velocity.X += fighter.Impulse.X;
        fighter.Velocity.Y += fighter.Impulse.Y;
        fighter.Velocity.Z += fighter.Impulse.Z;
    }

    public static void Ground(BattlingFighter fighter, BattlingMatchState match)
    {
        // Reads ground height and surface at the current position, adjusts velocity against walls,
        // settles ground contact, then moves Position by Velocity. The out value from Height also
        // becomes the match's ground plane word, with the old one kept as PreviousGroundPlaneY.
        BattlingTerrain terrain = match.Terrain;
        int exactWord;
        fighter.GroundHeight = terrain.Height(in fighter.Position, true, out exactWord);
        match.PreviousGroundPlaneY = match.GroundPlaneY;
        match.GroundPlaneY = exactWord;
        match.StaleWord = exactWord;
        int surfaceCode = terrain.SurfaceClass(fighter.Position.X, fighter.Position.Z);
        fighter.Flags = (BattlingFighterFlags)((int)(fighter.Flags & ~BattlingFighterFlags.SurfaceMask) | (surfaceCode << 29));
        // Surface code 3 restarts SurfaceTimer at 15.
        if (surfaceCode == 3)
        {
            fighter.SurfaceTimer = 15;
        }
        BattlingTerrain.WallSlide(in fighter.Position, ref fighter.Velocity, 16000, exactWord);
        fighter.Flags &= ~BattlingFighterFlags.OnGround;
        // Contact is decided before moving: if this frame's step would carry Position.Y past
        // GroundHeight, the fighter is placed on the ground and its vertical velocity is replaced.
        if (fighter.GroundHeight < fighter.Position.Y + fighter.Velocity.Y)
        {
            fighter.Flags |= BattlingFighterFlags.OnGround;
            if (fighter.Locomotion == 4)
            {
                if ((fighter.Marks & BattlingFighterMarks.TouchedDown) == 0)
                {
                    GearSound(match, fighter, 13, BattlingAnchor.Position, 2);
                    Rumble(match, fighter, 6);
                }
                fighter.Marks |= BattlingFighterMarks.TouchedDown;
                // A downed fighter landing at 64 or faster bounces back at a third of the speed
                // (90 gives -30); slower landings stop.
                fighter.Velocity.Y = fighter.Velocity.Y >= 64
                    ? -fighter.Velocity.Y / 3
                    : 0;
            }
            else
            {
                fighter.Velocity.Y = 0;
            }
            fighter.Position.Y = fighter.GroundHeight;
        }
        fighter.Position.X = fighter.Position.X + fighter.Velocity.X;
        fighter.Position.Y = fighter.Position.Y + fighter.Velocity.Y;
        fighter.Position.Z = fighter.Position.Z + fighter.Velocity.Z;
    }

    private static int Sign(int value)
    {
        if (value < 0)
        {
            return -1;
        }
        return value > 0 ? 1 : 0;
    }

    /// <summary>
    /// Splits the fighter's body points by which side of the line through lineStart and lineEnd
    /// they fall on, using the previous position's side as reference. If exactly one point crossed,
    /// that one is picked and 1 (bottom) or 2 (top) is returned. If both crossed, the one farther
    /// from lineStart is picked and 0 is returned; if neither, the nearer one and 3. A point
    /// exactly on the line counts as not crossed.
    /// </summary>
    public static int SelectPushPoint(in BattlingVector lineStart, in BattlingVector lineEnd, BattlingFighter fighter,
        out bool bottom)
    {
        // linearX, linearY and constant are the coefficients of the line equation, so their sum
        // for a point is zero on the line and its sign gives the side.
        int linearX = lineStart.Z - lineEnd.Z;
        int linearY = lineEnd.X - lineStart.X;
        int constant = lineStart.X * lineEnd.Z - lineEnd.X * lineStart.Z;
        int planeSign = Sign(linearX * fighter.PreviousPosition.X + linearY * fighter.PreviousPosition.Z + constant);
        bool bottomSide = Sign(linearX * fighter.BodyBottom.X + linearY * fighter.BodyBottom.Z + constant) * planeSign < 0;
        bool topSide = Sign(linearX * fighter.BodyTop.X + linearY * fighter.BodyTop.Z + constant) * planeSign < 0;
        if (bottomSide != topSide)
        {
            bottom = bottomSide;
            return bottomSide ? 1 : 2;
        }

        int bottomDistance = BattlingMath.DistanceXZ(in fighter.BodyBottom, in lineStart);
        int topDistance = BattlingMath.DistanceXZ(in fighter.BodyTop, in lineStart);
        if (bottomSide)
        {
            bottom = topDistance < bottomDistance;
            return 0;
        }

        bottom = bottomDistance < topDistance;
        return 3;
    }

    /// <summary>
    /// Separates the two fighters horizontally when their chosen body points overlap this frame.
    /// The fighters' previous positions fix the dividing line and push direction, and the current
    /// positions supply this frame's movement.
    /// </summary>
    public static void Push(BattlingFighter first, BattlingFighter second, BattlingMatchState match)
    {
        if (match.DistanceXZ > 768)
        {
            return;
        }
        int firstTopY = first.BodyTop.Y;
        int firstBottomY = first.BodyBottom.Y;
        int secondTopY = second.BodyTop.Y;
        int secondBottomY = second.BodyBottom.Y;
        // The early return skips pairs whose BodyTop and BodyBottom Y values these four
        // comparisons find apart; if any one clause fails, the push goes on.
        if (
            (firstTopY >= secondBottomY || secondTopY >= firstTopY) &&
            (secondBottomY >= firstBottomY || firstBottomY >= secondTopY) &&
            (secondTopY >= firstBottomY || firstTopY >= secondTopY) &&
            (firstBottomY >= secondBottomY || secondBottomY >= firstTopY)
        )
        {
            return;
        }
        BattlingVector lineStart = default;
        BattlingVector lineEnd = default;
        // The line runs through the midpoint of the previous positions, perpendicular to the gap
        // between them: first at (0,0) and second at (100,0) give (50,0) to (50,100), the line X =
        // 50.
        lineStart.X = (first.PreviousPosition.X + second.PreviousPosition.X) / 2;
        lineStart.Z = (first.PreviousPosition.Z + second.PreviousPosition.Z) / 2;
        lineEnd.Z = second.PreviousPosition.X - first.PreviousPosition.X + lineStart.Z;
        lineEnd.X = first.PreviousPosition.Z - second.PreviousPosition.Z + lineStart.X;

        SelectPushPoint(in lineStart, in lineEnd, first, out bool firstBottom);
        SelectPushPoint(in lineStart, in lineEnd, second, out bool secondBottom);
        BattlingVector firstPoint = firstBottom ? first.BodyBottom : first.BodyTop;
        BattlingVector secondPoint = secondBottom ? second.BodyBottom : second.BodyTop;
        // Each chosen body point is moved by its fighter's displacement this frame, so the test
        // uses where the body is now.
        firstPoint.X += first.Position.X - first.PreviousPosition.X;
        firstPoint.Z += first.Position.Z - first.PreviousPosition.Z;
        secondPoint.X += second.Position.X - second.PreviousPosition.X;
        secondPoint.Z += second.Position.Z - second.PreviousPosition.Z;
        int distance = BattlingMath.DistanceXZ(in firstPoint, in secondPoint);
        int clearance = first.Gear.BodyRadius + second.Gear.BodyRadius;
        if (distance >= clearance)
        {
            return;
        }
        // If first's previous position is nearer second's point than its own, the points have
        // passed each other and need distance + clearance; otherwise only the overlap, so
        // clearance 200 and distance 150 give 50.
        int travel = BattlingMath.DistanceXZ(in first.PreviousPosition, in secondPoint)
            < BattlingMath.DistanceXZ(in first.PreviousPosition, in firstPoint)
            ? distance + clearance
            : clearance - distance;
        int bearing = match.Tables.Arctangent.Atan2(
            first.PreviousPosition.X - second.PreviousPosition.X,
            first.PreviousPosition.Z - second.PreviousPosition.Z);
        // Weights are horizontal speeds, and first moves by second's share: a still fighter is
        // shoved wholly by a moving one, and two still fighters split the travel equally.
        int firstWeight = BattlingMath.LengthXZ(in first.Velocity);
        int secondWeight = BattlingMath.LengthXZ(in second.Velocity);
        int sum = firstWeight + secondWeight;
        if (sum == 0)
        {
            firstWeight = 1;
            secondWeight = 1;
            sum = 2;
        }
        // <<8 keeps fraction bits; weights 30 and 10 with travel 50 give 9600 and 3200. The >>20
        // below drops those 8 bits plus the 12 that Velocity also strips after Sin and Cos.
        int firstShift = (firstWeight * travel << 8) / sum;
        int secondShift = (secondWeight * travel << 8) / sum;
        int sine = BattlingMath.Sin(bearing);
        int cosine = BattlingMath.Cos(bearing);
        // bearing points from second toward first, so first moves along it and second against it.
        first.Position.X += sine * secondShift >> 20;
        first.Position.Z += cosine * secondShift >> 20;
        second.Position.X -= sine * firstShift >> 20;
        second.Position.Z -= cosine * firstShift >> 20;
    }
}
