namespace Bramezo.Battling;

/// <summary>
/// The opponent's fight computer: PROMA 349860..349930's installation and
/// evaluation, the 371308 control rewrite, 370872's projectile scan, and
/// states 373838..375016.
/// </summary>
public static class BattlingOpponent
{
    private const BattlingFighterFlags SurfaceMask = BattlingFighterFlags.SurfaceMask;
    /// <summary>
    /// This is compared after masking with SurfaceMask, so only the surface bits decide the match.
    /// </summary>
    private const BattlingFighterFlags Surface1 = (BattlingFighterFlags)(1 << 29);

    /// <summary>The snowflake zone's centre (371350: x=16256,z=16256).</summary>
    private const int ZoneCentre = 16256;

    /// <summary>PROMA 349860 guards the block argument.</summary>
    private static BattlingOpponentState Block(BattlingFighter fighter, BattlingOpponentState state)
    {
        // This is a reference comparison, so a block only serves the fighter Init attached it to.
        if (!ReferenceEquals(state.Fighter, fighter))
        {
            throw new InvalidOperationException("The opponent block belongs to another fighter.");
        }

        return state;
    }

    /// <summary>
    /// State 370848's INIT leg (341832..341884): arms the computer on its
    /// machine fighter and enters one of states 0, 1, 2 at a three-way
    /// random choice.
    /// </summary>
    public static void Init(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        // This must be assigned before any Step or Practice call, since both pass through Block.
        state.Fighter = fighter;
        state.InitSixteen = 16;
        state.Timer = 0;
        state.InitTen = 10;
        state.Angle = 0;
        state.Magnitude = 0;
        state.State = 0;
        state.Count = 0;
        fighter.StickMagnitude = 0;

        // 349908: the heat this fighter's shot costs, subtracted from 4096.
        state.GaugeLimit = 4096 - fighter.ShotHeat;
        state.Level = state.Computer.Level;

        // 349927..349933: the weighting characteristics the operator's
        // gear file carries (PROMA 350660..350690).
        byte[] gear = fighter.Gear.ComputerWeights;
        // The gear weights must hold at least three bytes. D comes from damage slot 0, while
        // SpecialCount reads slots 1..14.
        state.WeightA = gear[0];
        state.WeightB = gear[1];
        state.WeightC = gear[2];
        state.WeightD = fighter.Gear.MoveDamage[0];

        // 341873..341882: a three-way random choice of state 0, 1, or 2.
        switch (match.Random.Next() % 3)
        {
            case 0:
                EnterIdle(fighter, state, match);
                break;
            case 1:
                EnterClose(fighter, state, match);
                break;
            default:
                EnterBackOff(fighter, state, match);
                break;
        }

        // EnterClose's attack burst can push presses, and this clears them, so no press queued by
        // the entry survives installation.
        fighter.ClearQueue();
    }

    /// <summary>
    /// The engine's per-round machine leg for the fighter the block arms:
    /// the current state runs, then its commands and the control rewrite
    /// are applied.
    /// </summary>
    public static void Step(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        // This returns before the block check, so a fighter without the Computer flag is never
        // validated or driven.
        if ((fighter.Flags & BattlingFighterFlags.Computer) == 0)
        {
            return;
        }

        Block(fighter, state);

        // PROMA 355128..355146: the calibration message's difficulty is
        // consulted at every step (349921).
        state.Level = state.Computer.Level;

        // 371241..371269: the state dispatch runs the current state's
        // routine.
        switch (state.State)
        {
            case 0:
                Idle(fighter, state, match);
                break;
            case 1:
                Close(fighter, state, match);
                break;
            case 2:
                BackOff(fighter, state, match);
                break;
            case 3:
                Advance(fighter, state, match);
                break;
        }

        // 371299..371307's command flags, then the rewrite itself.
        if (state.Hold != 0)
        {
            // Both request flags are only set here, never cleared.
            fighter.Flags |= BattlingFighterFlags.BoostRequested;
        }

        if ((state.Flags & BattlingOpponentState.PracticeGuard) != 0)
        {
            fighter.Flags |= BattlingFighterFlags.GuardRequested;
        }

        // This uses the angle and magnitude the state routine just wrote, including the zone
        // override's.
        MoveApply(fighter, state.Angle, state.Magnitude, match);
    }

    /// <summary>
    /// The control-state rewrite (371308..372032): two passes of the stick
    /// magnitude ramping up to the requested magnitude or falling toward
    /// zero, then the key-64 step steering (350474..350664's routine)
    /// toward the requested angle.
    /// </summary>
    public static void MoveApply(
        BattlingFighter fighter, short angle, short magnitude, BattlingMatchState match)
    {
        int fall = fighter.RampFall;
        int gain = fighter.RampRise;
        bool press = true;

        // 371356..371374 / 371394..371412: a held stick falls at two thirds
        // and does not rise.
        if ((fighter.Flags & BattlingFighterFlags.StickHeld) != 0)
        {
            // A fall of 30 becomes 20. Integer division turns a fall of 1 into 0, so a held stick
            // then stays put.
            fall = 2 * fall / 3;
            press = false;
        }

        // Two passes per round. With gain 20 and cap 100 the stick goes 0→40 in one call, and with
        // a fall of 30 it goes 50→20→0, clamped at zero.
        for (int pass = 0; pass < 2; pass++)
        {
            // 371426..371584: the 360530 accumulation against the cap,
            // then the falling.
            if (magnitude != 0 && press)
            {
                fighter.StickMagnitude += gain;
                // A stick above a lower cap drops straight to that cap in one pass.
                if (magnitude < fighter.StickMagnitude)
                {
                    fighter.StickMagnitude = magnitude;
                }
            }
            else
            {
                fighter.StickMagnitude -= fall;
                if (fighter.StickMagnitude < 0)
                {
                    fighter.StickMagnitude = 0;
                }
            }
        }

        // 372002: the 360470 step with key 64.
        fighter.MoveDirection = BattlingMath.Approach(
            fighter.MoveDirection, angle, 64, ref match.Random);
        fighter.ControlAngle = 0;
    }

    /// <summary>
    /// The count of special candidates among the fourteen groups
    /// (373008..373094): groups whose damage byte and combo class are both
    /// nonzero.
    /// </summary>
    public static int SpecialCount(BattlingGearRules gear)
    {
        int count = 0;
        // Group g pairs damage slot g+1 with combo g. Special must use the same test, or its pick
        // could run past the last candidate.
        for (int group = 0; group < 14; group++)
        {
            if (gear.MoveDamage[group + 1] != 0 && gear.Combos[group].Class != 0)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Rolls the decision bits from this state's weight thresholds against
    /// the match's random byte, draws a fresh low byte and snapshots the
    /// fighter's hits taken.
    /// </summary>
    private static void Reroll(BattlingOpponentState state, BattlingMatchState match)
    {
        // The draw order is fixed: A, B, coin, C, then bit 8, then the low byte. Reordering
        // changes every outcome from the same random state.
        uint flags = state.Flags;

        // 372394: bit 9 under weight A.
        flags = (flags & ~(1u << 9)) | ((match.Random.Next() & 0xFF) < state.WeightA ? 1u << 9 : 0);

        // 372610 / 375120 / 376056: bit 10 under weight B.
        flags = (flags & ~(1u << 10)) | ((match.Random.Next() & 0xFF) < state.WeightB ? 1u << 10 : 0);

        // 372720: bit 12 at a coin flip.
        flags = (flags & ~(1u << 12)) | ((match.Random.Next() & 1) != 0 ? 1u << 12 : 0);

        // 372852 / 374594 / 376152: bit 11 under weight C.
        flags = (flags & ~(1u << 11)) | ((match.Random.Next() & 0xFF) < state.WeightC ? 1u << 11 : 0);

        // 372198: bit 8 under weight A, then at three in ten.
        bool bit8 = false;
        // The second draw happens only when the first passes, so Reroll consumes five or six
        // draws. With A = 128, bit 8 is set about 128/256 × 3/10 ≈ 15% of the time.
        if ((match.Random.Next() & 0xFF) < state.WeightA)
        {
            bit8 = (match.Random.Next() % 10) < 3;
        }

        flags = (flags & ~(1u << 8)) | (bit8 ? 1u << 8 : 0);

        // 372056 / 377014 / 379132: a random low byte.
        flags = (flags & ~0xFFu) | (byte)match.Random.Next();
        state.Flags = flags;

        // Idle compares later HitsTaken values against this snapshot.
        state.HitSnap = state.Fighter.HitsTaken;
    }

    /// <summary>
    /// PROMA 346568's HP>A, A of 255: (max_hp*A/255 &lt; hp), integer divide
    /// — int36_1's read of int4 (350728).
    /// </summary>
    private static bool HpAbove(BattlingFighter fighter, int fraction)
    {
        // For example, with max 1000 and fraction 192: 1000*192/255 = 752 after rounding down, so
        // this is true from 753 HP.
        return fighter.MaxHp * fraction / 255 < fighter.Hp;
    }

    /// <summary>346600: heat under the shot-adjusted maximum.</summary>
    private static bool GaugeOk(BattlingFighter fighter)
    {
        // This is the same limit as GaugeLimit, but recomputed from the current ShotHeat rather
        // than the value at Init.
        return fighter.Heat < 4096 - fighter.ShotHeat;
    }

    /// <summary>346634's three bands around the state's own level.</summary>
    private static int GaugeBand(BattlingFighter fighter, BattlingOpponentState state)
    {
        int limit = state.GaugeLimit;
        // With a limit of 3000: heat up to 2488 gives 2, 2489..3000 gives 1, and above 3000 gives
        // 0.
        if (limit - 512 >= fighter.Heat)
        {
            return 2;
        }

        return fighter.Heat <= limit ? 1 : 0;
    }

    /// <summary>346524..346530's (weight*m &lt;&lt; 6) &gt;&gt; 4 against the byte draw.</summary>
    private static int Percent(int weight, int multiplier) => weight * multiplier << 6 >> 4;

    /// <summary>
    /// The attack decision's evaluation (373404..373714): weighted by
    /// characteristics A and D, then the rival's state under C.
    /// </summary>
    private static bool WantAttack(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        BattlingFighter rival = fighter.Opponent;
        // The evaluation consumes two or three draws, depending on the branch and early returns.
        if ((match.Random.Next() & 0xFF) < Percent(state.WeightA, 5))
        {
            // With the heat over its limit, the HP at or under 0xC0 and the
            // characteristic D roll failing, the attack needs the HP over
            // 0x80 and the rival weaker.
            if (!GaugeOk(fighter)
                && !HpAbove(fighter, 192)
                && (match.Random.Next() & 0xFF) >= Percent(state.WeightD, 3))
            {
                if (!HpAbove(fighter, 128))
                {
                    return false;
                }

                if (rival.Hp >= fighter.Hp)
                {
                    return false;
                }
            }
        }
        else
        {
            // Weight A failing leaves the characteristic D roll
            // (373556..373614).
            if ((match.Random.Next() & 0xFF) >= Percent(state.WeightD, 5))
            {
                return false;
            }
        }

        // 373714..373856: under weight C, a rival in locomotion 4 disables
        // the attack, and a rival at or under 0x20 HP needs to be weaker.
        if ((match.Random.Next() & 0xFF) >= state.WeightC)
        {
            return true;
        }

        if (rival.Locomotion == 4)
        {
            return false;
        }

        if (HpAbove(rival, 32))
        {
            return true;
        }

        // With the rival at or under 32/255 of its maximum, the attack goes ahead only when the
        // rival's HP is below this fighter's.
        return rival.Hp < fighter.Hp;
    }

    /// <summary>
    /// 373148..373350: the boost hold is dropped when near and
    /// characteristic A passes under 1536 distance, kept while the gauge
    /// band allows, and otherwise rolled against characteristic D.
    /// </summary>
    private static byte HoldDecision(
        BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match, bool near)
    {
        // A byte is drawn only when near, but it is drawn even when the distance test then fails.
        if (near && (match.Random.Next() & 0xFF) < state.WeightA && match.DistanceXZ < 1536)
        {
            return 0;
        }

        // Bands 1 and 2 mean heat at or under GaugeLimit, so the hold is kept without a draw.
        if (GaugeBand(fighter, state) != 0)
        {
            return 1;
        }

        return (byte)((match.Random.Next() & 0xFF) < state.WeightD ? 1 : 0);
    }

    /// <summary>
    /// 373148/374894's fire push (374038..374066's two pushes): a tether
    /// adds a quick step and a short press first, and a rival on surface
    /// class 1 draws it only a quarter of the time.
    /// </summary>
    private static void FireAttack(BattlingFighter fighter, BattlingMatchState match)
    {
        // The two-bit draw is taken only for a rival on surface class 1, and only a 0 lets the
        // fire through.
        if ((fighter.Opponent.Flags & BattlingFighterFlags.SurfaceMask) == Surface1
            && (match.Random.Next() & 3) != 0)
        {
            return;
        }

        // With a tether, QuickStep runs and button 4 is queued before 3. On surface class 1
        // without a tether, button 4 alone precedes 3.
        if (match.Tether != 0)
        {
            BattlingFighterRules.QuickStep(fighter, match);
            fighter.Push(4);
        }
        else if ((fighter.Flags & BattlingFighterFlags.SurfaceMask) == Surface1)
        {
            fighter.Push(4);
        }

        fighter.Push(3);
    }

    /// <summary>
    /// 373320..373356 and 375010..375016: one to three random presses of
    /// button 1 or 2.
    /// </summary>
    private static void ComboAttack(BattlingFighter fighter, BattlingMatchState match)
    {
        // Tenths 0..1 give one press, 2..4 give two, and 5..9 give three: 20%, 30% and 50%.
        int tenths = match.Random.Next() % 10;
        int pushes = tenths < 2 ? 1 : 2;
        if (tenths >= 5)
        {
            pushes++;
        }

        while (pushes-- > 0)
        {
            // (draw & 1) + 1 gives only button 1 or 2, never 0.
            fighter.Push((byte)((match.Random.Next() & 1) + 1));
        }
    }

    /// <summary>349902 (376202) / 376724: the recovery timer after an attack.</summary>
    private static short Recovery(BattlingOpponentState state, BattlingMatchState match)
    {
        // At level 1 with a draw of 47: 20 + 47 % 20 + 1 = 28 rounds. Level 2 drops the base to 0.
        return (short)((2 - state.Level) * 20 + match.Random.Next() % 20 + 1);
    }

    /// <summary>
    /// The attack burst (373242..373320, 374894..375016): against a rival in
    /// locomotion 4 the fire with a 3-frame timer when the traits allow,
    /// otherwise the combo attack and the recovery timer — then a reroll.
    /// </summary>
    private static void AttackBurst(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        if (fighter.Opponent.Locomotion == 4)
        {
            // Fire happens only with bit 9 set and bit 11 clear. Otherwise nothing is pushed
            // against a down rival and the timer is left unchanged.
            if ((state.Flags & (BattlingOpponentState.TraitNoFireOnDown | BattlingOpponentState.TraitFireOnDown))
                == BattlingOpponentState.TraitFireOnDown)
            {
                FireAttack(fighter, match);
                state.Timer = 3;
            }
        }
        else
        {
            ComboAttack(fighter, match);
            state.Timer = Recovery(state, match);
        }

        Reroll(state, match);
    }

    /// <summary>
    /// The special leg (373210..373242): the randomly drawn candidate pushes
    /// its button sequence and recovers; true when no candidate exists.
    /// </summary>
    private static bool Special(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        int candidates = SpecialCount(fighter.Gear);
        if (candidates == 0)
        {
            // With no candidate, this returns without a draw and without touching the timer or the
            // traits.
            return true;
        }

        // The pick counts down over qualifying groups only, selecting the pick-th candidate in
        // group order.
        int pick = match.Random.Next() % candidates;
        BattlingGearRules gear = fighter.Gear;
        BattlingComputer computer = state.Computer;
        for (int group = 0; group < BattlingComputer.SequenceMoves; group++)
        {
            if (gear.MoveDamage[group + 1] == 0 || gear.Combos[group].Class == 0)
            {
                continue;
            }

            if (pick != 0)
            {
                pick--;
                continue;
            }

            for (int press = 0; press < BattlingComputer.SequenceLength; press++)
            {
                // A sequence of all zeros pushes nothing, but the recovery timer and reroll still
                // follow.
                byte move = computer.Sequence(group, press);
                if (move != 0)
                {
                    fighter.Push(move);
                }
            }

            break;
        }

        state.Timer = Recovery(state, match);
        Reroll(state, match);

        return false;
    }

    /// <summary>
    /// The special-or-shot roll (373178..373200, 374938..374956): true when
    /// nothing was pushed.
    /// </summary>
    private static bool SpecialOrShot(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        if (SpecialCount(fighter.Gear) != 0)
        {
            // With candidates present, half the rolls push nothing.
            if ((match.Random.Next() & 1) == 0)
            {
                return true;
            }

            if ((match.Random.Next() & 1) != 0 && WantAttack(fighter, state, match))
            {
                FireAttack(fighter, match);
                return false;
            }

            if (match.DistanceXZ <= 4096)
            {
                // SpecialCount was nonzero here, so Special always takes its sequence branch and
                // its result can be ignored.
                Special(fighter, state, match);
                return false;
            }

            return true;
        }

        if (WantAttack(fighter, state, match))
        {
            FireAttack(fighter, match);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The common guard reaction (349872..349890's macro M3,
    /// 376190..376294): level 2 guards on every hit, level 1 on one in two,
    /// level 0 on one in six, clearing the queue when it guards.
    /// </summary>
    private static void GuardReact(BattlingFighter fighter, BattlingOpponentState state)
    {
        // Because Reroll makes this a random byte, level 1 guards on odd values and level 0 on
        // multiples of six. For example, 12 guards at level 0 only, and 7 at level 1 only.
        byte hits = (byte)state.Flags;
        if (state.Level < 2)
        {
            if (state.Level == 0 ? hits % 6 != 0 : (hits & 1) == 0)
            {
                return;
            }
        }

        fighter.Flags |= BattlingFighterFlags.GuardRequested;
        // This drops any presses already pushed this round, so the guard replaces them.
        fighter.ClearQueue();
    }

    /// <summary>Entering state 0 (373660..373780).</summary>
    private static void EnterIdle(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        state.Phase = 0;
        state.State = 0;
        // Level 0 gives 150 rounds, level 1 gives 120, and level 2 gives 90.
        state.Timer = (short)((2 - state.Level) * 30 + 90);
        Reroll(state, match);
    }

    /// <summary>Entering state 1: an attack burst and a burst counter of up
    /// to 4, 6 or 8 by level.</summary>
    private static void EnterClose(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        state.State = 1;
        // The burst runs before Count is set, so the first attack comes on entry. The magnitude
        // and hold are zeroed after it.
        AttackBurst(fighter, state, match);
        // A draw of 13 at level 1 gives 13 % 6 + 1 = 2.
        int divisor = state.Level >= 2 ? 8 : state.Level != 0 ? 6 : 4;
        state.Count = (byte)(match.Random.Next() % divisor + 1);
        state.Magnitude = 0;
        state.Hold = 0;
        // This second reroll replaces the traits AttackBurst just rolled.
        Reroll(state, match);
    }

    /// <summary>Entering state 2.</summary>
    private static void EnterBackOff(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        state.State = 2;

        // 345780..345826 / 379158..379272: the seeded quick-step charge.
        if (match.Random.Next() % 3 == 0)
        {
            BattlingFighterRules.QuickStep(fighter, match);
        }

        int recovery = match.Random.Next();
        state.Timer = 0;
        // A draw of 2000 gives 2000 % 1536 + 256 = 720.
        state.FarDistance = recovery % 1536 + 256;
        state.Count = (byte)(match.Random.Next() % 5 + 3);
        Reroll(state, match);
        state.Hold = HoldDecision(fighter, state, match, false);
        // Reroll leaves bits 16..23 alone, so the dodge count has to be reset explicitly on each
        // entry.
        state.Dodges = 0;
    }

    /// <summary>
    /// Entering state 3 (374800..374916): the burst counter, the timer at
    /// zero, the common epilogue, the advance-band hold.
    /// </summary>
    private static void EnterAdvance(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        state.State = 3;
        state.Count = (byte)(match.Random.Next() % 4 + 1);
        state.Timer = 0;
        Reroll(state, match);
        state.Hold = HoldDecision(fighter, state, match, true);
        state.Dodges = 0;
    }

    /// <summary>CODE 0xFB1E: both coordinates past the snowflake centre, or
    /// the surface class at the probe reading 1.</summary>
    public static bool InZone(BattlingFighter fighter, BattlingMatchState match)
    {
        // Both axes must be strictly past 16256. A fighter exactly on the centre line falls
        // through to the surface probe.
        if (fighter.Position.X - ZoneCentre > 0 && fighter.Position.Z - ZoneCentre > 0)
        {
            return true;
        }

        return match.Terrain.SurfaceClass(fighter.Position.X, fighter.Position.Z) == 1;
    }

    /// <summary>
    /// The snowflake-zone control override (371350..371676): while the
    /// machine stands in the zone it steers out at full stick; while the
    /// opponent stands in it, the boost is held or released by the
    /// opponent's nearest shot distance.
    /// </summary>
    private static bool ZoneOverride(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        // The override applies only with a nonzero HP floor on player two's fighter.
        if (match.HpFloor == 0 || (fighter.Flags & BattlingFighterFlags.PlayerTwo) == 0)
        {
            return false;
        }

        if (InZone(fighter, match))
        {
            // The & 4095 folds the arctangent into 0..4095 before it is compared with 512.
            int relative = match.Tables.Arctangent.Atan2(
                    fighter.Position.X - ZoneCentre, fighter.Position.Z - ZoneCentre)
                & 4095;
            state.Angle = (short)((relative <= 512 ? 3072 : 2048) - match.Bearing);
            state.Magnitude = 255;
            return true;
        }

        if (!InZone(fighter.Opponent, match))
        {
            return false;
        }

        // Between 2048 and 4096 inclusive nothing changes, yet true is still returned, so the
        // state's own logic is skipped.
        int nearest = fighter.Opponent.NearestShotDistance;
        if (nearest < 2048)
        {
            // 371708..371770: boost held down with the fighter turned to
            // direction 2048.
            fighter.Flags |= BattlingFighterFlags.BoostRequested;
            state.Hold = 1;
            state.Magnitude = 255;
            state.Angle = 2048;
            fighter.MoveDirection = 2048;
        }
        else if (nearest > 4096)
        {
            // 371774..371830: the boost released, the stick let go, and the
            // fighter turned to direction 2048.
            fighter.Flags &= ~BattlingFighterFlags.BoostRequested;
            state.Hold = 0;
            state.Magnitude = 0;
            fighter.MoveDirection = 2048;
        }

        return true;
    }

    /// <summary>
    /// 370872..371156: a shot of the opponent's within 1280 whose mode is 1.
    /// </summary>
    private static bool ShotIncoming(BattlingFighter opponent)
    {
        // Distance is checked first, so a far shot never reads the slot index.
        if (opponent.NearestShotDistance >= 1280)
        {
            return false;
        }

        // PROMA 370908..370912: the sentinel half of the conjunction.
        if (opponent.NearestShot < 0)
        {
            throw new InvalidOperationException(
                "A near shot distance has no shot slot.");
        }

        return opponent.Projectiles[opponent.NearestShot].Mode == 1;
    }

    /// <summary>
    /// State 0 (373838..374010): the stick released, then the zone override,
    /// the short-range reactions, the incoming-shot back-off, and the
    /// phased timer that leads to the advance.
    /// </summary>
    private static void Idle(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        // These are zeroed before the override, so an idle fighter outside the zone stands still.
        state.Magnitude = 0;
        state.Hold = 0;
        state.Angle = 0;

        if (ZoneOverride(fighter, state, match))
        {
            return;
        }

        BattlingFighter rival = fighter.Opponent;
        // Entries here do not return, so the shot check and phase timer below still run against
        // the new state's fields.
        if (match.DistanceXZ < 512)
        {
            if ((state.Flags & BattlingOpponentState.TraitSideA) != 0)
            {
                EnterClose(fighter, state, match);
            }
            else if (state.Level != 0)
            {
                EnterBackOff(fighter, state, match);
            }

            if (rival.Action == 2)
            {
                GuardReact(fighter, state);
            }

            // For example, a snapshot of 10 with 7 hits now gives 9 < 10, so the fighter closes.
            if (fighter.HitsTaken + 2 < state.HitSnap)
            {
                EnterClose(fighter, state, match);
            }
        }

        if (rival.NearestShotDistance < 1024)
        {
            EnterBackOff(fighter, state, match);
            // This is set after EnterBackOff because that entry computes its own hold. This forces
            // the hold on.
            state.Hold = 1;
        }

        // Phase 0 counts the timer down, and once it goes negative the phase becomes 1. Phase 1
        // waits for GaugeOk before advancing.
        if (state.Phase == 0)
        {
            state.Timer -= 1;
            if (state.Timer < 0)
            {
                state.Phase++;
            }

            // Attacking and advancing from phase 0 need a rival in locomotion 0 and trait bit 12
            // set.
            if (rival.Locomotion != 0 || (state.Flags & BattlingOpponentState.TraitSideA) == 0)
            {
                return;
            }

            if (WantAttack(fighter, state, match))
            {
                FireAttack(fighter, match);
            }

            EnterAdvance(fighter, state, match);
        }
        else if (state.Phase == 1 && GaugeOk(fighter))
        {
            EnterAdvance(fighter, state, match);
        }
    }

    /// <summary>
    /// State 1 (374894..375060): guard reactions, then on the timer a ten-way
    /// roll at longer range, and the burst counter's attack or back-off.
    /// </summary>
    private static void Close(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        if (ZoneOverride(fighter, state, match))
        {
            return;
        }

        BattlingFighter rival = fighter.Opponent;
        // Guarding happens only while this fighter is not in action 2 itself.
        if (fighter.Action != 2 && rival.Action == 2)
        {
            GuardReact(fighter, state);
        }

        // This covers shot distances of 513..1535.
        if (rival.NearestShotDistance >= 513 && rival.NearestShotDistance < 1536
            && state.Level != 0)
        {
            GuardReact(fighter, state);
        }

        // The check comes after the decrement, so a timer of 1 acts this round.
        state.Timer -= 1;
        if (state.Timer > 0)
        {
            return;
        }

        if (match.DistanceXZ > 768)
        {
            // The roll splits as: 0 backs off on a failing B roll (10%), 1 goes idle (10%), 2
            // takes a special or goes idle (10%), 3..5 take the special-or-shot roll (30%), and
            // 6..9 advance (40%).
            switch (match.Random.Next() % 10)
            {
                case 0:
                    if ((match.Random.Next() & 0xFF) >= state.WeightB)
                    {
                        EnterBackOff(fighter, state, match);
                    }

                    break;
                case 1:
                    EnterIdle(fighter, state, match);
                    break;
                case 2:
                    if (SpecialCount(fighter.Gear) != 0)
                    {
                        Special(fighter, state, match);
                    }
                    else
                    {
                        EnterIdle(fighter, state, match);
                    }

                    break;
                case 3:
                case 4:
                case 5:
                    if (SpecialOrShot(fighter, state, match))
                    {
                        EnterIdle(fighter, state, match);
                    }

                    break;
                default:
                    EnterAdvance(fighter, state, match);
                    break;
            }
        }

        // This runs even when the roll above changed state. It is a post-decrement: at zero the
        // byte wraps to 255, and EnterBackOff then overwrites it with 3..7.
        if (state.Count-- != 0)
        {
            AttackBurst(fighter, state, match);
        }
        else
        {
            // The draw's value is unused, but it still advances the random state before
            // EnterBackOff's rolls.
            match.Random.Next();
            EnterBackOff(fighter, state, match);
        }
    }

    /// <summary>
    /// 373904..374106: the dodge — the hold flag set, control angle 1024 or
    /// -1024 by bit 12, the high-level attack roll, and the dodge counter's
    /// increment.
    /// </summary>
    private static void Dodge(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match, bool weighed)
    {
        state.Hold = 1;
        state.Angle = (short)((state.Flags & BattlingOpponentState.TraitSideA) != 0 ? 1024 : -1024);

        // BackOff's dodge skips the B roll. WantAttack's draws are spent before the bit 12 test,
        // even when that bit is clear.
        if (state.Level >= 2
            && (!weighed || (match.Random.Next() & 0xFF) < state.WeightB)
            && WantAttack(fighter, state, match)
            && (state.Flags & BattlingOpponentState.TraitSideA) != 0)
        {
            if ((match.Random.Next() & 3) == 0)
            {
                fighter.Push(4);
            }

            FireAttack(fighter, match);
            // The count is reset here and incremented below, so a dodge that fires leaves it at 1.
            state.Dodges = 0;
        }

        // The byte cast wraps 255 round to 0.
        state.Dodges = (byte)(state.Dodges + 1);
    }

    /// <summary>
    /// State 2 (375242..375954): the zone override, the dodge from incoming
    /// shots, the withdrawal past the far distance, and the timed retreat
    /// headings with their occasional fire.
    /// </summary>
    private static void BackOff(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        if (ZoneOverride(fighter, state, match))
        {
            return;
        }

        if (ShotIncoming(fighter.Opponent) && state.Level != 0)
        {
            Dodge(fighter, state, match, false);
        }

        if (GaugeBand(fighter, state) == 0)
        {
            state.Hold = 0;
        }

        // This happens beyond FarDistance, or with a tether past 1200. EnterIdle follows either
        // way, and the heading code below still runs in this call.
        if (state.FarDistance < match.DistanceXZ
            || (match.Tether != 0 && match.Distance > 1200))
        {
            if (match.Tether != 0)
            {
                fighter.Push(4);
            }

            Special(fighter, state, match);
            EnterIdle(fighter, state, match);
        }

        // A draw of 500 gives heading 500 % 1536 + 1280 = 1780.
        if (state.Timer < 0 || state.Magnitude == 0)
        {
            state.Angle = (short)(match.Random.Next() % 1536 + 1280);
            int recovery = match.Random.Next();
            // Trait bit 10 gives draw % 40 + 10 instead of % 60 + 10.
            state.Timer = (short)(((state.Flags & BattlingOpponentState.TraitQuickTimers) != 0 ? recovery % 40 : recovery % 60) + 10);
            state.Magnitude = 255;

            // Count is spent one heading at a time. At zero, a fire roll follows, then a new count
            // of 3..7.
            if (state.Count != 0)
            {
                state.Count--;
            }
            else
            {
                if (WantAttack(fighter, state, match))
                {
                    fighter.Push(4);
                    FireAttack(fighter, match);
                }

                state.Count = (byte)(match.Random.Next() % 5 + 3);
            }
        }

        // The decrement comes after the check, so a timer set to 10 holds the heading for 11
        // rounds.
        state.Timer -= 1;
    }

    /// <summary>
    /// State 3 (375642..375942): an opponent in the zone returns to 0, the
    /// shot incomings pair with the weighed dodge, the close distance
    /// closes to 1, and the timed advance headings decide a fire, a special,
    /// or another advance.
    /// </summary>
    private static void Advance(BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        // This uses ZoneOverride's gate, but returns to idle instead of steering.
        if (InZone(fighter.Opponent, match) && match.HpFloor != 0 && (fighter.Flags & BattlingFighterFlags.PlayerTwo) != 0)
        {
            EnterIdle(fighter, state, match);
            return;
        }

        if (ShotIncoming(fighter.Opponent) && state.Level != 0)
        {
            Dodge(fighter, state, match, true);
        }

        // EnterClose's burst adds its own presses after any button 4, and the code below still
        // runs in this call.
        if (match.DistanceXZ < 384)
        {
            if ((match.Random.Next() & 3) == 0)
            {
                fighter.Push(4);
            }

            EnterClose(fighter, state, match);
        }

        if (GaugeBand(fighter, state) == 0)
        {
            state.Hold = 0;
        }

        if (state.Timer < 0)
        {
            // A draw of 1000 gives 1000 % 1536 - 768 = 232.
            state.Angle = (short)(match.Random.Next() % 1536 - 768);
            int recovery = match.Random.Next();
            // Trait bit 10 gives draw % 120 + 10 instead of % 100 + 10.
            state.Timer = (short)(((state.Flags & BattlingOpponentState.TraitQuickTimers) != 0 ? recovery % 120 : recovery % 100) + 10);
            state.Magnitude = 255;

            if (state.Count != 0)
            {
                state.Count--;
            }
            else
            {
                if ((match.Random.Next() & 3) == 0)
                {
                    fighter.Push(4);
                }

                if (SpecialOrShot(fighter, state, match))
                {
                    EnterIdle(fighter, state, match);
                }

                state.Count = (byte)(match.Random.Next() % 4 + 1);
            }
        }

        state.Timer -= 1;
    }

    /// <summary>PROMA 378072 / 378046: the practice battle's behaviour routine.</summary>
    public static void Practice(
        BattlingFighter fighter, BattlingOpponentState state, BattlingMatchState match)
    {
        Block(fighter, state);
        BattlingComputer computer = state.Computer;
        byte behaviour = computer.PracticeBehaviour;
        // This is set to 1 on every call. Only behaviour 2 sets it to 0, just before returning.
        computer.SecondComputer = 1;

        // A changed selection resets the timer, stick, request flags and practice guard before the
        // new behaviour runs.
        if (computer.ShownBehaviour != behaviour)
        {
            state.Timer = 0;
            state.Magnitude = 0;
            fighter.StickMagnitude = 0;
            fighter.Flags &= ~(BattlingFighterFlags.BoostRequested
                | BattlingFighterFlags.StickHeld
                | BattlingFighterFlags.GuardRequested);
            state.Flags &= ~BattlingOpponentState.PracticeGuard;
            computer.ShownBehaviour = behaviour;
            fighter.ControlAngle = (short)(fighter.ControlAngleBase + 2048);
        }

        if ((state.Flags & BattlingOpponentState.PracticeGuard) != 0)
        {
            fighter.Flags |= BattlingFighterFlags.GuardRequested;
        }

        // Behaviours 2, 8, 9 and 11..13 run every round. The rest act when the decremented timer
        // hits -1, so a timer of 60 acts on the 61st later call.
        bool stop = behaviour == 2
            || behaviour is >= 8 and <= 9
            || behaviour is >= 11 and <= 13;
        if (!stop && --state.Timer != -1)
        {
            return;
        }

        switch (behaviour)
        {
            case 1:
                // The toggle alternates a 60-round guard with a 30-round release.
                state.Flags ^= BattlingOpponentState.PracticeGuard;
                if ((state.Flags & BattlingOpponentState.PracticeGuard) != 0)
                {
                    fighter.Flags |= BattlingFighterFlags.GuardRequested;
                    state.Timer = 60;
                }
                else
                {
                    fighter.Flags &= ~(BattlingFighterFlags.BoostRequested
                        | BattlingFighterFlags.StickHeld
                        | BattlingFighterFlags.GuardRequested);
                    state.Timer = 30;
                }
                break;
            case 2:
                computer.SecondComputer = 0;
                return;
            case 3:
            case 4:
                ComboAttack(fighter, match);
                state.Timer = (short)(behaviour == 4 ? 30 : 10);
                break;
            case 5:
                fighter.Push(3);
                state.Timer = 60;
                break;
            case 6:
                fighter.Push(4);
                fighter.Push(3);
                state.Timer = 60;
                break;
            case 7:
                fighter.Push(4);
                state.Timer = 60;
                break;
            case 8:
                // Behaviours 8 and 9 bypass the shared countdown and keep their own. Behaviour 8
                // stops inside 256 and otherwise takes headings like state 3, while 9 stops beyond
                // 2048 and otherwise retreats like state 2.
                if (match.DistanceXZ < 256)
                {
                    state.Timer = 1;
                    state.Magnitude = 0;
                    break;
                }

                if (--state.Timer == -1)
                {
                    state.Angle = (short)(match.Random.Next() % 1536 - 768);
                    int delay = match.Random.Next();
                    state.Magnitude = 255;
                    state.Timer = (short)(delay % 120 + 10);
                }
                break;
            case 9:
                if (match.DistanceXZ > 2048)
                {
                    state.Timer = 1;
                    state.Magnitude = 0;
                    break;
                }

                if (--state.Timer == -1)
                {
                    state.Angle = (short)(match.Random.Next() % 1536 + 1280);
                    int delay = match.Random.Next();
                    state.Magnitude = 255;
                    state.Timer = (short)(delay % 50 + 10);
                }
                break;
            case 10:
                BattlingFighterRules.QuickStep(fighter, match);
                state.Timer = 60;
                break;
            case 11:
            case 12:
            case 13:
                // Behaviours 11, 12 and 13 give levels 0, 1 and 2 and hand the round to Step, which
                // takes the level from the computer. This call's own rewrite is skipped.
                computer.Level = (byte)(behaviour - 11);
                Step(fighter, state, match);
                return;
            default:
                // Unknown values, including 0, set the timer to 1, so they act every other round.
                state.Timer = 1;
                break;
        }

        // This runs on every acting round except those the returns above skip.
        MoveApply(fighter, state.Angle, state.Magnitude, match);
    }
}
