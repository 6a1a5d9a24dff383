/*
 * Runs a fighter's attack side each frame. The animation clock steps the body and chains
 * animations, and body points give the top, bottom and centre used for contact. Animation events
 * write melee volumes or spawn projectiles, projectiles home and fly, and hit resolution tests an
 * opponent's shots and volumes against the victim's body axis. Each fighter has 16 volume slots
 * whose State goes 2 (just written), 1 (live), 0 (free) through RetireVolumes, and 8 projectile
 * slots marked by Active. Volumes written by HitRecord reach HitResolution only after a retire,
 * which Events makes at its end. Outcomes reach sound and visuals only through match.Record.
 */
using System;

namespace Bramezo.Battling;

/// <summary>
/// Animation completion, extracted volumes and projectile flight.
/// </summary>
public static class BattlingAttackRules
{
    /// <summary>
    /// Selects the readout slot and the player bit of volume owner tags: 1 when the PlayerTwo flag
    /// is set, else 0.
    /// </summary>
    private static int Player(BattlingFighter fighter) =>
        fighter.Flags.HasFlag(BattlingFighterFlags.PlayerTwo) ? 1 : 0;

    /// <summary>
    /// Midpoints below halve component sums through PsxMath.Half.
    /// </summary>
    private static int Half(int sum) => PsxMath.Half(sum);

    /// <summary>
    /// Overload that takes the animation types from the content tables.
    /// </summary>
    public static void AnimationClock(BattlingFighter fighter, BattlingContent content)
    {
        AnimationClock(fighter, content, content.AnimationTypes);
    }

    /// <summary>
    /// Advances the current animation by the frames its clock crossed. It restarts the body when
    /// the id changed or a chain was requested, then applies the type's completion rule. That rule
    /// may switch fighter.Animation to a follow-up, which restarts on the next call. CurrentRecord
    /// receives facing, position, animation, and the frames and blend actually stepped.
    /// </summary>
    public static void AnimationClock(
        BattlingFighter fighter,
        BattlingContent content,
        BattlingAnimationType[] types)
    {
        var body = fighter.Body;
        var gear = body.Gear;
        ref var record = ref fighter.CurrentRecord;
        // The low 12 bits of the record word take the facing, and the top four bits are kept,
        // since HitRecord uses bit 0x8000 for shot events.
        record.Word = (ushort)((record.Word & 0xF000) | (fighter.Facing & 0x0FFF));
        record.X = (short)fighter.Position.X;
        record.Y = (short)fighter.Position.Y;
        record.Z = (short)fighter.Position.Z;
        record.Animation = fighter.Animation;
        // Bit 0x1000 is cleared on every call and set again only when this call restarts the
        // animation.
        record.Word &= 0xEFFF;
        int recordedFrames = 0, recordedBlend = 0;

        var type = fighter.Animation;
        // Ids must index the type table and stay below 48; anything else throws.
        if (type >= types.Length || type >= 48)
        {
            throw new InvalidOperationException(
                "A Battling animation id has no type.");
        }
        // A restart happens on a new id, or when a type 1 animation that finished set
        // AnimationChained, which restarts even the same id.
        if (type != fighter.StartedAnimation ||
            fighter.Flags.HasFlag(BattlingFighterFlags.AnimationChained))
        {
            record.Word |= 0x1000;
            fighter.StartedAnimation = (byte)type;
            fighter.Flags = (fighter.Flags | BattlingFighterFlags.AnimationRestart)
                & ~BattlingFighterFlags.AnimationFinished;
            if (!fighter.Flags.HasFlag(BattlingFighterFlags.AnimationChained))
            {
                // A chained restart keeps the remaining blend instead of reloading the gear's
                // blend length.
                fighter.Blend = gear.Animations[type].BlendFrames;
            }
            // ShortBlend, set by Snap, forces a one-frame blend once and is consumed here.
            if (fighter.Flags.HasFlag(BattlingFighterFlags.ShortBlend))
            {
                fighter.Blend = 1;
                fighter.Flags &= ~BattlingFighterFlags.ShortBlend;
            }
            // The gear rate is scaled by AnimationSpeed and divided by 256, rounding toward zero.
            // Rate 16 at speed 256 gives 4096 >> 8 = 16, while a product of -100 becomes 155 >> 8
            // = 0 rather than -1.
            var scaledRate = gear.Animations[type].Rate * fighter.AnimationSpeed;
            fighter.AnimationRate = (byte)((scaledRate < 0 ? scaledRate + 255 : scaledRate) >> 8);
            body.ResetParts();
            body.Rewind(type);
            fighter.AnimationClock = 0;
            // EventFrame -1 ensures the next Events call for the new animation is not taken as a
            // repeat and skipped.
            fighter.EventFrame = -1;
            fighter.Flags &= ~BattlingFighterFlags.AnimationChained;
            // HeldAnimation remembers only hold animations (type 2); every other type stores 0.
            fighter.HeldAnimation = types[type].Type == 2 ? (byte)type : (byte)0;
        }

        var current = types[type];
        int beforeClock = fighter.AnimationClock;
        // The clock runs at 16 ticks per frame. With the clock at 30, rate 20 and walk rate 0, it
        // becomes 50, and 50 >> 4 minus 30 >> 4 gives 3 - 1 = 2 frames to step. The short cast
        // lets the clock wrap.
        int afterClock = (short)(
            beforeClock + fighter.AnimationRate + fighter.WalkRate);
        fighter.AnimationClock = (short)afterClock;
        int frames = (afterClock >> 4) - (((short)beforeClock) >> 4);

        // Stores the stepped frames and blend for the record and steps the body. AnimationFinished
        // then mirrors whether Step reported the end of the animation.
        bool StepBody()
        {
            recordedFrames = frames;
            recordedBlend = fighter.Blend;
            bool advanced = body.Step(frames, fighter.Blend);
            fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.AnimationFinished)
                | (advanced ? BattlingFighterFlags.AnimationFinished
                    : BattlingFighterFlags.None);
            return advanced;
        }

        fighter.FramesAdvanced = (short)frames;
        fighter.AnimationFrame = body.Counter;
        // Blend counts down by one per crossed frame and stops at 1, so StepBody passes the
        // already reduced value.
        for (int i = 0; i < frames; i++)
        {
            if (fighter.Blend != 1)
            {
                fighter.Blend--;
                if (fighter.Blend <= 0)
                {
                    fighter.Blend = 1;
                }
            }
        }
        switch (current.Type)
        {
            // Type 0 plays once and stops stepping after it finishes. On finishing it either stays
            // finished (Next -1) or switches to Next.
            case 0:
                if (!fighter.Flags.HasFlag(BattlingFighterFlags.AnimationFinished)
                    && StepBody())
                {
                    if (current.Next == -1)
                    {
                        fighter.Flags |= BattlingFighterFlags.AnimationFinished;
                    }
                    else
                    {
                        fighter.Animation = (byte)current.Next;
                    }
                }
                break;
            // Type 1 steps on every call. On reaching the end it sets AnimationChained, so the
            // next call restarts it, or it switches to Next when one is given.
            case 1:
                fighter.Flags &= ~BattlingFighterFlags.AnimationFinished;
                if (StepBody())
                {
                    fighter.Flags |= BattlingFighterFlags.AnimationChained;
                    if (current.Next != -1)
                    {
                        fighter.Animation = (byte)current.Next;
                    }
                }
                break;
            // Type 2 holds and keeps stepping until another system sets LeaveAnimation. That flag
            // moves it to Next, or only clears the finished flag when there is no Next, and is
            // then consumed.
            case 2:
                fighter.Flags &= ~BattlingFighterFlags.AnimationFinished;
                if (!fighter.Flags.HasFlag(BattlingFighterFlags.AnimationFinished))
                {
                    StepBody();
                }
                if (fighter.Flags.HasFlag(BattlingFighterFlags.LeaveAnimation))
                {
                    if (current.Next == -1)
                    {
                        fighter.Flags &= ~BattlingFighterFlags.AnimationFinished;
                    }
                    else
                    {
                        fighter.Animation = (byte)current.Next;
                    }
                    fighter.Flags &= ~BattlingFighterFlags.LeaveAnimation;
                }
                break;
            // Type 3 steps to its end and then stays there with AnimationFinished set, with no
            // follow-up.
            case 3:
                if (!fighter.Flags.HasFlag(BattlingFighterFlags.AnimationFinished))
                {
                    StepBody();
                }
                break;
        }
        // Frames and blend stay 0 in the record when no step was taken this call, including for
        // types outside 0 to 3.
        record.Frames = (byte)recordedFrames;
        record.Blend = (byte)recordedBlend;
    }

    /// <summary>
    /// Evaluated body points and trails.
    /// </summary>
    public static void BodyPoints(
        BattlingFighter fighter,
        BattlingMatchState match)
    {
        // The body top is the midpoint of the gear's two top points evaluated at the current pose.
        // Those two points also emit the skid and surface effects below.
        var body = fighter.Body;
        var gear = body.Gear;
        body.Point(fighter.Position, gear.TopA, out var topA);
        body.Point(fighter.Position, gear.TopB, out var topB);
        fighter.BodyTop.X = Half(topA.X + topB.X);
        fighter.BodyTop.Y = Half(topA.Y + topB.Y);
        fighter.BodyTop.Z = Half(topA.Z + topB.Z);
        var surface = fighter.Flags & BattlingFighterFlags.SurfaceMask;
        // Skid effect 9 appears at both top points unless the fighter is on Surface1 or its gear
        // class has bit 0 set.
        if (fighter.Flags.HasFlag(BattlingFighterFlags.Skid)
            && surface != BattlingFighterFlags.Surface1
            && (fighter.Gear.ClassBits & 1) == 0)
        {
            match.Record(BattlingPresentationKind.Effect, fighter.Index,
                topA, 9, 0);
            match.Record(BattlingPresentationKind.Effect, fighter.Index,
                topB, 9, 0);
        }
        // While SurfaceTimer runs, each top point emits effect 288 when its Y exceeds GroundHeight
        // - 96 and exceeds the Y stored on the previous call by more than 6. The timer counts down
        // once per call.
        if (fighter.SurfaceTimer != 0)
        {
            if (fighter.GroundHeight - 32 < topA.Y + 64
                && fighter.FirstJointY + 6 < topA.Y)
            {
                match.Record(BattlingPresentationKind.Effect, fighter.Index,
                    topA, 288, 0);
            }
            if (fighter.GroundHeight - 32 < topB.Y + 64
                && fighter.SecondJointY + 6 < topB.Y)
            {
                match.Record(BattlingPresentationKind.Effect, fighter.Index,
                    topB, 288, 0);
            }
            fighter.SurfaceTimer--;
        }
        // On Surface1 the body top carries effect 512 on every call. Gear sound 58 plays on the
        // call where BodyTop.Y goes from below 128 to above it, except in program state 7.
        if (surface == BattlingFighterFlags.Surface1)
        {
            match.Record(BattlingPresentationKind.Effect, fighter.Index,
                fighter.BodyTop, 512, 0);
            if (match.ProgramState != 7 && fighter.BodyTop.Y > 128
                && fighter.PreviousBodyTop.Y < 128)
            {
                match.Record(BattlingPresentationKind.GearSound,
                    fighter.Index,
                    BattlingAnchor.BodyTop, 58, 2);
            }
        }
        // These Ys must be stored after the timer check, which compares against the previous
        // call's values.
        fighter.FirstJointY = (short)topA.Y;
        fighter.SecondJointY = (short)topB.Y;
        body.Point(fighter.Position, gear.Bottom, out fighter.BodyBottom);
        // The body bottom is the gear's bottom point shifted by -56 in Y. The centre is the
        // midpoint of top and bottom, and Projectiles later aims at it.
        fighter.BodyBottom.Y -= 56;
        fighter.BodyCentre.X = Half(fighter.BodyTop.X + fighter.BodyBottom.X);
        fighter.BodyCentre.Z = Half(fighter.BodyTop.Z + fighter.BodyBottom.Z);
        fighter.BodyCentre.Y = Half(fighter.BodyTop.Y + fighter.BodyBottom.Y);

        // The boost effect needs a boost request while action is 0 and locomotion is odd. The
        // one-time cue and sound play only when BoostedBefore shows no request on the previous
        // call.
        if (fighter.Flags.HasFlag(BattlingFighterFlags.BoostRequested)
            && fighter.Action == 0 && (fighter.Locomotion & 1) != 0)
        {
            match.Record(BattlingPresentationKind.Effect, fighter.Index,
                BattlingAnchor.BodyTop, 256 | 512, 0);
            if (!fighter.Flags.HasFlag(BattlingFighterFlags.BoostedBefore))
            {
                match.Record(BattlingPresentationKind.GearCue,
                    fighter.Index,
                    BattlingAnchor.Position, 8, 0);
                match.Record(BattlingPresentationKind.Sound,
                    fighter.Index,
                    BattlingAnchor.BodyTop, 8, 2);
            }
        }

        // The trail is a two-bit state that the switch below reads as 0 to 3. Action 4 leaves it
        // as it was, and action 2 forces all bits on (3). Otherwise locomotion 1 chooses the
        // current or boosted trail, and any other locomotion clears it.
        if (fighter.Action != 4)
        {
            if (fighter.Locomotion == 1)
            {
                fighter.Marks = (fighter.Marks & ~BattlingFighterMarks.TrailMask)
                    | BattlingFighterMarks.Current;
                if (fighter.Flags.HasFlag(BattlingFighterFlags.BoostRequested))
                {
                    fighter.Marks = (fighter.Marks & ~BattlingFighterMarks.TrailMask)
                        | BattlingFighterMarks.Boosted;
                }
            }
            else
            {
                fighter.Marks &= ~BattlingFighterMarks.TrailMask;
            }
            if (fighter.Action == 2)
            {
                fighter.Marks |= BattlingFighterMarks.TrailMask;
            }
        }

        // The previous trail sits two bits higher, so shifting right by 2 lines it up with the
        // current one.
        int nextTrail = (int)(fighter.Marks & BattlingFighterMarks.TrailMask);
        int priorTrail =
            (int)(fighter.Marks & BattlingFighterMarks.PreviousTrailMask) >> 2;
        // Sounds change only on a transition. A value of 0 or 3 stops gear events 7 and 9, 1
        // starts sound 7 and stops 9, and 2 starts sound 9 and stops 7.
        if (nextTrail != priorTrail)
        {
            switch (nextTrail)
            {
                case 0:
                case 3:
                    Stop(match, fighter, 7);
                    Stop(match, fighter, 9);
                    break;
                case 1:
                    match.Record(BattlingPresentationKind.Sound, fighter.Index,
                        BattlingAnchor.Position, 7, 2);
                    Stop(match, fighter, 9);
                    break;
                case 2:
                    match.Record(BattlingPresentationKind.Sound, fighter.Index,
                        BattlingAnchor.BodyTop, 9, 2);
                    Stop(match, fighter, 7);
                    break;
            }
        }

        // BoostedBefore mirrors this call's request, so the boost cue fires only on the first call
        // of a boost run. The trail is then copied two bits up to become the next call's previous
        // trail.
        fighter.Flags = (fighter.Flags & ~BattlingFighterFlags.BoostedBefore)
            | (fighter.Flags.HasFlag(BattlingFighterFlags.BoostRequested)
                ? BattlingFighterFlags.BoostedBefore
                : BattlingFighterFlags.None);
        fighter.PreviousLocomotion = fighter.Locomotion;
        fighter.Marks = (fighter.Marks
            & ~BattlingFighterMarks.PreviousTrailMask)
            | (BattlingFighterMarks)((uint)(fighter.Marks & BattlingFighterMarks.TrailMask) << 2);
    }

    /// <summary>
    /// Stopping a looping gear sound is recorded as a gear cue carrying the event number, at the
    /// fighter's position.
    /// </summary>
    private static void Stop(
        BattlingMatchState match,
        BattlingFighter fighter,
        int gearEvent) =>
        match.Record(BattlingPresentationKind.GearCue, fighter.Index,
            BattlingAnchor.Position, gearEvent, 0);

    /// <summary>
    /// Runs the animation's event table for count frames starting at frame, at most once per
    /// starting frame. It ends by retiring volumes, which makes the ones written now live. Each
    /// entry fires on every processed frame inside its inclusive First..Last range.
    /// </summary>
    public static void Events(
        BattlingFighter fighter,
        BattlingMatchState match,
        BattlingContent content,
        int frame,
        int count)
    {
        // A count of 0 still processes one frame.
        if ((short)count == 0)
        {
            count = 1;
        }
        // A repeated call for the same starting frame does nothing, not even retiring volumes.
        // Only the starting frame is remembered, not the frames after it.
        if (fighter.EventFrame == (short)frame)
        {
            return;
        }
        fighter.EventFrame = (short)frame;
        var body = fighter.Body;
        var events = body.Gear.Animations[fighter.Animation].Events;
        // With no events, volumes are still retired so live ones expire on schedule.
        if (events.Length == 0)
        {
            RetireVolumes(fighter);
            return;
        }
        // Sounds fire once per call, and effects once per table slot per call, even when several
        // frames are processed.
        bool sounds = false;
        Span<int> played = stackalloc int[20];
        int playedCount = 0;
        int remaining = (short)count;
        while (remaining > 0)
        {
            int eventFrame = (short)frame;
            for (int slot = 0; slot < events.Length; slot++)
            {
                var entry = events[slot];
                if (eventFrame < entry.First || entry.Last < eventFrame)
                {
                    continue;
                }
                var gear = entry.Record;
                switch (gear.Kind)
                {
                    // VolumeOpen opens on an entry's first frame and closes after its last.
                    // HitRecord writes volumes or spawns shots only while it is open.
                    // HitResolution closes it early on contact, which ends that hit window.
                    case BattlingEventKind.Hit:
                        if (eventFrame == entry.First)
                        {
                            fighter.Flags |= BattlingFighterFlags.VolumeOpen;
                        }
                        // RecordFrame and StaleWord both take the event frame before HitRecord
                        // runs.
                        match.RecordFrame = eventFrame;
                        match.StaleWord = eventFrame;
                        HitRecord(fighter, match, content, gear,
                            fighter.Flags.HasFlag(BattlingFighterFlags.VolumeOpen));
                        if (eventFrame == entry.Last)
                        {
                            fighter.Flags &= ~BattlingFighterFlags.VolumeOpen;
                        }
                        break;
                    case BattlingEventKind.Sounds:
                        if (!sounds)
                        {
                            sounds = true;
                            match.Record(BattlingPresentationKind.GearSound,
                                fighter.Index,
                                BattlingAnchor.Position,
                                (int)gear.FirstSound, 2);
                            match.Record(BattlingPresentationKind.GearSound,
                                fighter.Index,
                                BattlingAnchor.Position,
                                (int)gear.SecondSound, 2);
                        }
                        break;
                    case BattlingEventKind.Effect:
                        // The played list holds up to 20 slot indexes; once it is full, further
                        // effects in this call are dropped.
                        bool duplicate = false;
                        for (int n = 0; n < playedCount; n++)
                        {
                            if (played[n] == slot)
                            {
                                duplicate = true;
                                break;
                            }
                        }
                        if (duplicate || playedCount >= played.Length)
                        {
                            break;
                        }
                        played[playedCount++] = slot;
                        body.Point(fighter.Position, gear.A, out var effect);
                        match.Record(BattlingPresentationKind.Effect,
                            fighter.Index,
                            effect, (int)gear.Value, 1);
                        break;
                    case BattlingEventKind.Snap:
                        Snap(fighter);
                        break;
                    case BattlingEventKind.HidePart:
                        // Hidden is indexed directly by the event value, so that value must be a
                        // valid part index.
                        body.Hidden[gear.Value] = true;
                        match.Record(BattlingPresentationKind.Part,
                            fighter.Index,
                            BattlingAnchor.Position,
                            (int)gear.Value, 1);
                        break;
                    case BattlingEventKind.ShowPart:
                        body.Hidden[gear.Value] = false;
                        match.Record(BattlingPresentationKind.Part,
                            fighter.Index,
                            BattlingAnchor.Position,
                            (int)gear.Value, 0);
                        break;
                }
            }
            // frame advances on each pass, so the next pass matches the entries for the following
            // frame.
            remaining--;
            frame++;
        }
        RetireVolumes(fighter);
    }

    /// <summary>
    /// Moves the fighter to its body top and returns it to animation, locomotion and action 0.
    /// ShortBlend makes the next restart in AnimationClock use a one-frame blend.
    /// </summary>
    public static void Snap(BattlingFighter fighter)
    {
        fighter.Position = fighter.BodyTop;
        fighter.PositionW = fighter.BodyTopW;
        fighter.Animation = 0;
        fighter.Locomotion = 0;
        fighter.Action = 0;
        fighter.Flags |= BattlingFighterFlags.ShortBlend;
    }

    /// <summary>
    /// Ages all 16 volumes. State 2 (written since the last retire) becomes 1 (live for
    /// HitResolution), and everything else becomes 0 (free), including volumes already live. A
    /// volume therefore stays live only until the next retire unless HitRecord rewrites it.
    /// </summary>
    public static void RetireVolumes(BattlingFighter fighter)
    {
        for (int i = 0; i < 16; i++)
        {
            ref var volume = ref fighter.Volumes[i];
            volume.State = (byte)(volume.State == 2 ? 1 : 0);
        }
    }

    /// <summary>
    /// Packs an owner tag: bone in bits 24 and up, vertex in bits 8 to 23, player in bit 7. Player
    /// 1, bone 3 and vertex 5 give 0x03000000 | 0x500 | 0x80 = 0x03000580.
    /// </summary>
    private static int Tag(int player, int bone, int vertex) =>
        bone << 24 | (vertex << 8 & 0xffff00) | (player << 7 & 0x80);

    /// <summary>
    /// Moves the current edge into the previous one before storing the new edge, so the four points
    /// span the area the edge swept since its last write. Shape bit 1 marks a single-point volume,
    /// and State 2 marks it as written this pass. Kind keeps the event value, which HitResolution
    /// later uses as the reaction.
    /// </summary>
    private static void WriteVolume(
        BattlingFighter fighter,
        ref BattlingMeleeVolume volume,
        BattlingVector start,
        BattlingVector end,
        bool single,
        BattlingEventRecord record)
    {
        volume.PreviousStart = volume.Start;
        volume.PreviousEnd = volume.End;
        volume.Start = start;
        volume.End = end;
        volume.Bone = record.A.Bone;
        volume.Shape = (byte)((volume.Shape & ~2) | (single ? 2 : 0));
        volume.State = 2;
        volume.Damage = (byte)fighter.AttackDamage;
        volume.ComboEntry = fighter.ComboEntry;
        volume.Kind = record.Value;
    }

    /// <summary>
    /// Evaluates the event's body points and emits trail effects. Only while the hit window is open
    /// does it spawn a projectile (values 4, 32 and 33 to 38) or write a melee volume. Value 32
    /// also settles heat payment and the readout itself; other values update the readout before
    /// branching.
    /// </summary>
    public static void HitRecord(
        BattlingFighter fighter,
        BattlingMatchState match,
        BattlingContent content,
        BattlingEventRecord record,
        bool open)
    {
        int player = Player(fighter);
        int owner = Tag(player, record.A.Bone, record.A.Vertex);
        var body = fighter.Body;
        // The trail flag comes from the current combo entry, or from the match's rest setting when
        // ComboEntry is negative.
        bool trail = fighter.ComboEntry >= 0
            ? fighter.Gear.Combos[fighter.ComboEntry].Trail != 0 : match.RestTrail != 0;
        body.Point(fighter.Position, record.A, out var first);
        BattlingVector second;
        // Matching bone and vertex make a single-point volume whose second point equals the first.
        bool single = record.A.Bone == record.B.Bone
            && record.A.Vertex == record.B.Vertex;
        if (single)
        {
            // Bit 64 of the event value suppresses the trail effect.
            if (trail && (record.Value & 64) == 0)
            {
                match.Record(BattlingPresentationKind.Effect,
                    fighter.Index,
                    first, 1024 | (owner & 127), 0);
            }
            second = first;
        }
        else
        {
            body.Point(fighter.Position, record.B, out second);
            if (trail && (record.Value & 64) == 0)
            {
                match.Record(BattlingPresentationKind.Effect, fighter.Index,
                    first, 1280, 0);
            }
        }
        if (!open)
        {
            return;
        }
        ref var readout = ref match.Readouts[player];
        int header = record.Value;
        // Value 32 fires the gear's shot if heat is paid. In program state 4 the outcome comes
        // instead from bit 0x8000 of the next record word, and the result is written to that bit
        // of the current record. Either way the queue is cleared and the readout shows 15 with the
        // shot power.
        if (header == 32)
        {
            bool paid = BattlingFighterRules.PayHeat(
                fighter, match, fighter.ShotHeat, 1);
            if (match.ProgramState != 4
                ? paid
                : (fighter.NextRecord.Word & 0x8000) != 0)
            {
                // A two-point shot event fires from the midpoint of its points.
                if (!single)
                {
                    first.X = Half(first.X + second.X);
                    first.Y = Half(first.Y + second.Y);
                    first.Z = Half(first.Z + second.Z);
                }
                Spawn(fighter, match, content, first, null, 0,
                    fighter.Gear.ShotPower);
                fighter.ClearQueue();
                fighter.CurrentRecord.Word |= 0x8000;
            }
            else
            {
                match.Record(BattlingPresentationKind.Effect,
                    fighter.Index,
                    first, 9, 0);
                fighter.ClearQueue();
                fighter.CurrentRecord.Word &= 0x7fff;
            }
            readout.LastClock = fighter.AnimationClock;
            readout.StartClock = fighter.AnimationClock;
            readout.StartedName = 15;
            readout.ComboState = 15;
            readout.Damage = fighter.Gear.ShotPower;
            return;
        }
        // StartClock resets only when the combo state differs from the one last started.
        if (readout.StartedName != readout.ComboState)
        {
            readout.StartClock = fighter.AnimationClock;
            readout.StartedName = readout.ComboState;
        }
        readout.LastClock = fighter.AnimationClock;
        // Value 4 spawns projectile type 1, aimed at the opponent.
        if (header == 4)
        {
            Spawn(fighter, match, content, first, null, 1,
                (short)fighter.AttackDamage);
            return;
        }
        // Values 33 to 38 map to projectile types 1 to 6. A two-point event aims along the line
        // from the second point to the first, and a single-point one aims at the opponent.
        if (header >= 33 && header < 39)
        {
            if (single)
            {
                Spawn(fighter, match, content, first, null, header - 32,
                    (short)fighter.AttackDamage);
                return;
            }
            Spawn(fighter, match, content, first, second,
                header - 32, (short)fighter.AttackDamage);
            return;
        }
        // The first choice is a live volume with the same player, bone and vertex whose parity
        // differs from the frame counter, so the edge keeps sweeping from its last position.
        // Clearing Shape bit 0 lets HitResolution test it.
        byte parity = (byte)match.FrameCounter;
        for (int i = 0; i < 16; i++)
        {
            ref var candidate = ref fighter.Volumes[i];
            if (candidate.State == 1
                && candidate.Owner == owner
                && candidate.Parity != match.FrameCounter)
            {
                WriteVolume(fighter, ref candidate, first, second,
                    single, record);
                candidate.Shape &= unchecked((byte)~1);
                candidate.Parity = parity;
                return;
            }
        }
        // Otherwise the first free slot takes a new volume. Shape bit 0 makes HitResolution skip
        // it until a later write gives it a swept previous edge. With all 16 slots busy, the event
        // writes nothing.
        for (int i = 0; i < 16; i++)
        {
            ref var candidate = ref fighter.Volumes[i];
            if (candidate.State == 0)
            {
                WriteVolume(fighter, ref candidate, first, second,
                    single, record);
                candidate.Owner = owner;
                candidate.Shape |= 1;
                candidate.Parity = parity;
                return;
            }
        }
    }

    /// <summary>
    /// Takes the first inactive of 8 projectile slots, dropping the shot when none is free. It aims
    /// the shot, copies the type's traits and derives velocity from direction and speed. Previous
    /// equals Position, so the first sweep has zero length and cannot hit until the shot has moved.
    /// </summary>
    public static void Spawn(
        BattlingFighter fighter,
        BattlingMatchState match,
        BattlingContent content,
        in BattlingVector point,
        BattlingVector? second,
        int type,
        short power)
    {
        int slot = -1;
        for (int i = 0; i < 8; i++)
        {
            if (fighter.Projectiles[i].Active == 0)
            {
                slot = i;
                break;
            }
        }
        if (slot < 0)
        {
            return;
        }
        ref var shot = ref fighter.Projectiles[slot];
        BattlingVector normal;
        if (second is { } edge)
        {
            normal = new BattlingVector(
                point.X - edge.X, point.Y - edge.Y, point.Z - edge.Z);
        }
        else
        {
            // Without a second point, the shot aims at the opponent's position with Y offset by
            // -144.
            var target = fighter.Opponent.Position;
            normal = new BattlingVector(
                target.X - point.X,
                target.Y - point.Y - 144,
                target.Z - point.Z);
        }
        // The slot is marked active only at the end, so an unknown type throws without leaving a
        // half-filled active shot.
        if ((uint)type >= (uint)content.ProjectileTypes.Length)
        {
            throw new InvalidOperationException(
                "Unknown Battling projectile type.");
        }
        NormalizeLong(normal, out shot.Direction);
        var traits = content.ProjectileTypes[type];
        shot.Homing = traits.Homing;
        shot.Speed = traits.Speed;
        shot.Life = traits.Life;
        shot.Behaviour = traits.Behaviour;
        shot.Power = power;
        shot.Mode = traits.Mode;
        if (traits.SpawnEffect != 0)
        {
            match.Record(BattlingPresentationKind.Sound,
                fighter.Index,
                point, (int)traits.SpawnEffect, 2);
        }
        // Velocity is the direction scaled by speed in 4.12 fixed point; speed 64 and a component
        // of 4096 give 64.
        Scale(shot.Direction, shot.Speed, out shot.Velocity);
        shot.Position = point;
        shot.Previous = point;
        shot.Active = 1;
    }

    /// <summary>Fixed-point normalization quotient.</summary>
    public static void NormalizeLong(
        in BattlingVector vector,
        out BattlingDirection direction)
    {
        // Before normalizing, every component is divided by the integer root of the largest
        // absolute component. A root of 100 turns (10000, 2500, 0) into (100, 25, 0).
        int absX = vector.X < 0 ? -vector.X : vector.X;
        int absY = vector.Y < 0 ? -vector.Y : vector.Y;
        int absZ = vector.Z < 0 ? -vector.Z : vector.Z;
        int pivot = absX >= absY && absX >= absZ ? vector.X
            : absY >= absZ ? vector.Y : vector.Z;
        if (pivot < 0)
        {
            pivot = -pivot;
        }
        int normal = BattlingMath.SquareRoot0(pivot);
        // A zero root throws before any of the divisions.
        if (normal == 0)
        {
            throw new InvalidOperationException(
                "8008859c divides by a zero root.");
        }
        BattlingMath.Normalize(
            vector.X / normal, vector.Y / normal, vector.Z / normal,
            out direction);
    }

    /// <summary>
    /// Takes a 4.12 fixed-point product and clamps it to the short range; 64 × 2048 &gt;&gt; 12
    /// gives 32.
    /// </summary>
    private static short Product(int factor, int value)
    {
        int product = factor * value >> 12;
        return (short)(product < short.MinValue ? short.MinValue
            : product > short.MaxValue ? short.MaxValue : product);
    }

    public static void Scale(
        in BattlingDirection direction,
        int speed,
        out BattlingDirection result)
    {
        // Speed is truncated to short before each component product.
        result.X = Product((short)speed, direction.X);
        result.Y = Product((short)speed, direction.Y);
        result.Z = Product((short)speed, direction.Z);
    }

    public static void Blend(
        in BattlingDirection a,
        in BattlingDirection b,
        int wa,
        int wb,
        out BattlingDirection result,
        out short pad)
    {
        // Adds the two weighted 4.12 products per component and clamps the sum to short. Weights
        // 0x400 and 0xC00 mix a quarter of a with three quarters of b. pad is the sign extension
        // of the Z result.
        short Sum(int e, int f, int g, int h)
        {
            int value = (e * f >> 12) + (g * h >> 12);
            return (short)(value < short.MinValue ? short.MinValue
                : value > short.MaxValue ? short.MaxValue : value);
        }
        short firstWeight = (short)wa, secondWeight = (short)wb;
        result.X = Sum(firstWeight, a.X, secondWeight, b.X);
        result.Y = Sum(firstWeight, a.Y, secondWeight, b.Y);
        result.Z = Sum(firstWeight, a.Z, secondWeight, b.Z);
        pad = result.Z < 0 ? (short)-1 : (short)0;
    }

    public static void Projectiles(
        BattlingFighter fighter,
        BattlingMatchState match)
    {
        // Each tick, every active shot spends life, stops at the terrain and saves its previous
        // position. It then measures its distance to the opponent's centre, steers by its Homing
        // weight, moves, and applies its mode. The nearest shot is found starting from a 0x10000
        // sentinel.
        fighter.NearestShotDistance = 0x10000;
        var victim = fighter.Opponent;
        for (int i = 0; i < 8; i++)
        {
            ref var shot = ref fighter.Projectiles[i];
            if (shot.Active == 0)
            {
                continue;
            }
            // Life is decremented first, so a shot with Life 2 moves on two ticks and is removed
            // on the third.
            shot.Life--;
            if (shot.Life == -1)
            {
                shot.Active = 0;
                continue;
            }
            // A shot whose Y exceeds the terrain height at its position is removed with effect 1;
            // the query also writes match.ShotPlaneY.
            if (match.Terrain.Height(shot.Position, false, out match.ShotPlaneY)
                < shot.Position.Y)
            {
                shot.Active = 0;
                match.Record(BattlingPresentationKind.Effect, fighter.Index,
                    shot.Position, 1, 0);
                continue;
            }
            // Previous is saved before the move, giving HitResolution the segment to sweep.
            shot.Previous = shot.Position;
            var toVictim = new BattlingVector(
                victim.BodyCentre.X - shot.Position.X,
                victim.BodyCentre.Y - shot.Position.Y,
                victim.BodyCentre.Z - shot.Position.Z);
            // The distance is taken before this tick's move, and HitResolution's fallback test
            // compares it with the hurt radius.
            int distance = BattlingMath.Length(toVictim);
            shot.Distance = distance;
            if (distance < fighter.NearestShotDistance)
            {
                fighter.NearestShotDistance = distance;
                fighter.NearestShot = (sbyte)i;
            }
            BattlingMath.Normalize(toVictim.X, toVictim.Y, toVictim.Z,
                out var wanted);
            // Homing weights the wanted direction, and the rest of 0x1000 keeps the current one;
            // Homing 0x400 keeps three quarters of the old heading.
            Blend(wanted, shot.Direction,
                shot.Homing, 0x1000 - shot.Homing,
                out shot.Direction, out shot.DirectionPad);
            Scale(shot.Direction, shot.Speed, out shot.Velocity);
            switch (shot.Behaviour)
            {
                // Behaviour 0 moves in two half steps and records effect 10 after each, doubling
                // the trail points. The other listed behaviours take one full step, and several
                // put the slot index in the effect code. Any unlisted behaviour leaves the shot in
                // place.
                case 0:
                    int sourceX = Half(shot.Velocity.X);
                    int sourceY = Half(shot.Velocity.Y);
                    int sourceZ = Half(shot.Velocity.Z);
                    shot.Position.X += (short)sourceX;
                    shot.Position.Y += (short)sourceY;
                    shot.Position.Z += (short)sourceZ;
                    match.Record(BattlingPresentationKind.Effect,
                        fighter.Index,
                        shot.Position, 10, 0);
                    shot.Position.X += (short)sourceX;
                    shot.Position.Y += (short)sourceY;
                    shot.Position.Z += (short)sourceZ;
                    match.Record(BattlingPresentationKind.Effect,
                        fighter.Index,
                        shot.Position, 10, 0);
                    break;
                case 1:
                    Move(ref shot);
                    match.Record(BattlingPresentationKind.Effect, fighter.Index,
                        shot.Position, 2, 0);
                    break;
                case 2:
                    Move(ref shot);
                    match.Record(BattlingPresentationKind.Effect, fighter.Index,
                        shot.Position, 1536 | i, 0);
                    break;
                case 3:
                    // The random value is discarded; the draw only advances the cosmetic stream.
                    match.CosmeticRandom.Next();
                    Move(ref shot);
                    match.Record(BattlingPresentationKind.Effect, fighter.Index,
                        shot.Position, 1536 | i, 0);
                    break;
                case 4:
                    match.CosmeticRandom.Next();
                    Move(ref shot);
                    match.Record(BattlingPresentationKind.Effect, fighter.Index,
                        shot.Position, 1792 | i, 0);
                    break;
                case 5:
                    Move(ref shot);
                    match.Record(BattlingPresentationKind.Effect, fighter.Index,
                        shot.Position, 1792 | i, 0);
                    break;
            }

            // Mode changes come after this tick's move, so they take effect on the next tick. Mode
            // 1 adds 16 to speed while it is below 112, and mode 3 turns homing off. Mode 2 raises
            // homing as life runs out: Life 20 gives 1536 - 960 = 576, and Life 0 gives 1536.
            switch (shot.Mode)
            {
                case 1:
                    if (shot.Speed < 112)
                    {
                        shot.Speed += 16;
                    }
                    break;
                case 2:
                    shot.Homing = (short)(1536 - shot.Life * 48);
                    break;
                case 3:
                    shot.Homing = 0;
                    break;
            }
        }
    }

    private static void Move(ref BattlingProjectile shot)
    {
        // Moves the shot one full step by its velocity.
        shot.Position.X += shot.Velocity.X;
        shot.Position.Y += shot.Velocity.Y;
        shot.Position.Z += shot.Velocity.Z;
    }

    private static int Square(int value) => PsxMath.Square16(value);

    private static int Shift(int product) => PsxMath.Round12(product);

    private static bool TrySegmentHit(
        int ax, int az, int bx, int bz, int cx, int cz, int radius,
        out int ux, out int uz, out int along, out int gap)
    {
        // Tests a circle of the given radius at C against the segment A to B in the XZ plane. The
        // unit direction is 4.12; along is C's projection onto the segment, and gap is squared
        // perpendicular distance minus squared radius, negative inside. A zero-length segment
        // never hits. For A (0,0), B (100,0), C (50,10) and radius 20, along is about 50 and gap
        // about 100 - 400 = -300, a hit.
        int dx = bx - ax;
        int dz = bz - az;
        int length = BattlingMath.SquareRoot0(Square(dx) + Square(dz));
        if (length == 0)
        {
            ux = uz = along = gap = 0;
            return false;
        }
        ux = (dx << 12) / length;
        uz = (dz << 12) / length;
        int px = cx - ax;
        int pz = cz - az;
        along = Shift(px * ux + pz * uz);
        int perpendicular = Shift(pz * ux - px * uz);
        gap = perpendicular * perpendicular - Square(radius);
        // A hit counts from the start of the segment up to one radius past its end.
        return gap < 0 && along >= 0 && along <= length + radius;
    }

    public static bool SegmentNear(
        int ax, int az, int bx, int bz, int cx, int cz, int radius)
    {
        // Gives a yes-or-no answer for QuadNear, which supplies its own hit point.
        return TrySegmentHit(ax, az, bx, bz, cx, cz, radius,
            out _, out _, out _, out _);
    }

    public static bool SegmentHit(
        int ax, int az,
        int bx, int bz,
        int cx, int cz,
        int radius,
        ref int hitX,
        ref int hitZ)
    {
        // On a hit, the point is where the segment first enters the circle: along minus the half
        // chord sqrt(-gap). In the earlier example a half chord near 17 puts it near (33, 0). hitX
        // and hitZ are unchanged on a miss.
        if (!TrySegmentHit(ax, az, bx, bz, cx, cz, radius,
            out int ux, out int uz, out int along, out int gap))
        {
            return false;
        }
        int depth = along - BattlingMath.SquareRoot0(-gap);
        hitX = Shift(depth * ux) + ax;
        hitZ = Shift(depth * uz) + az;
        return true;
    }

    public static bool QuadNear(
        in BattlingMeleeVolume volume,
        int cx, int cz,
        int radius,
        ref int hitX,
        ref int hitZ)
    {
        // Tests the four edges of a swept two-point volume: the paths of both ends since the last
        // write, the current edge and the previous edge. The point reported is always the circle
        // centre.
        hitX = cx;
        hitZ = cz;
        return SegmentNear(volume.PreviousStart.X, volume.PreviousStart.Z,
                volume.Start.X, volume.Start.Z, cx, cz, radius)
            || SegmentNear(volume.PreviousEnd.X, volume.PreviousEnd.Z,
                volume.End.X, volume.End.Z, cx, cz, radius)
            || SegmentNear(volume.Start.X, volume.Start.Z, volume.End.X,
                volume.End.Z, cx, cz, radius)
            || SegmentNear(volume.PreviousStart.X, volume.PreviousStart.Z,
                volume.PreviousEnd.X, volume.PreviousEnd.Z, cx, cz, radius);
    }

    private static BattlingVector AxisPoint(
        BattlingVector top,
        BattlingVector bottom,
        int y)
    {
        // Returns the point on the victim's top-to-bottom axis at height y, using a 4.12 fraction
        // of the way from top to bottom. Callers reach it only with bottom.Y < y < top.Y, which
        // keeps height nonzero.
        int height = bottom.Y - top.Y;
        int parameter = ((y - top.Y) << 12) / height;
        return new BattlingVector(
            (parameter * (bottom.X - top.X) >> 12) + top.X,
            (parameter * height >> 12) + top.Y,
            (parameter * (bottom.Z - top.Z) >> 12) + top.Z);
    }

    public static void HitResolution(
        BattlingFighter victim,
        BattlingMatchState match)
    {
        // Applies at most one projectile hit and one melee hit from the opponent per call. It then
        // stores the larger damage with its point and reaction. Contacts come from projecting the
        // attack onto the victim's body axis and sweeping in XZ within the gear's hurt radius.
        var attacker = victim.Opponent;
        var top = victim.BodyTop;
        var bottom = victim.BodyBottom;
        int radius = victim.Body.Gear.HurtRadius;
        int hits = 0, bestDamage = 0, reaction = 0;
        BattlingVector hitPoint = default;
        BattlingVector bestPoint = default;

        for (int i = 0; i < 8; i++)
        {
            ref var shot = ref attacker.Projectiles[i];
            if (shot.Active == 0)
            {
                continue;
            }
            bool contact = false;
            // Inside the body's vertical span, the shot's sweep is tested against the axis point
            // at the shot's height.
            if (bottom.Y < shot.Position.Y && shot.Position.Y < top.Y)
            {
                hitPoint = AxisPoint(top, bottom, shot.Position.Y);
                int hx = match.HitX, hz = match.HitZ;
                contact = SegmentHit(
                    shot.Previous.X, shot.Previous.Z,
                    shot.Position.X, shot.Position.Z,
                    hitPoint.X, hitPoint.Z,
                    radius,
                    ref hx, ref hz);
                match.HitX = hx;
                match.HitZ = hz;
            }
            else if (shot.Distance < radius)
            {
                // Outside the span, a shot already within the radius of the body centre hits the
                // nearer end of the axis when its last vertical move exceeds its distance from
                // that end.
                int topDelta = System.Math.Abs(bottom.Y - shot.Previous.Y);
                int baseDelta = System.Math.Abs(top.Y - shot.Previous.Y);
                int travel = System.Math.Abs(shot.Position.Y - shot.Previous.Y);
                if (topDelta < baseDelta)
                {
                    if (topDelta < travel)
                    {
                        hitPoint = bottom;
                        contact = true;
                    }
                }
                else if (baseDelta < travel)
                {
                    hitPoint = top;
                    contact = true;
                }
            }
            if (contact)
            {
                victim.HitFlash = 255;
                victim.Marks |= BattlingFighterMarks.GuardedHit;
                int damage = shot.Power;
                int now = match.Tables.Arctangent.Atan2(shot.Velocity.X, shot.Velocity.Z);
                // The 12-bit difference between the shot's travel angle and the victim's facing
                // picks the case. A difference of 1537 to 2559 doubles damage with reaction 3.
                // Otherwise a guarding victim takes half damage with a flash of 128.
                int relative = (now - victim.Facing) & 0x0fff;
                if ((uint)(relative - 1537) < 1023u)
                {
                    damage *= 2;
                    reaction = 3;
                    match.Record(BattlingPresentationKind.Sound,
                        victim.Index,
                        hitPoint, 12, 1);
                }
                else if (victim.Flags.HasFlag(BattlingFighterFlags.Guarding))
                {
                    match.Record(BattlingPresentationKind.Sound,
                        victim.Index,
                        hitPoint, 15, 1);
                    victim.HitFlash = 128;
                    damage /= 2;
                }
                else
                {
                    match.Record(BattlingPresentationKind.Sound,
                        victim.Index,
                        hitPoint, 12, 1);
                }
                // Projectile stagger is two thirds of damage, and stun is a third plus 12: damage
                // 30 gives stagger 20 and HitStun 22. A zero-damage contact still consumes the
                // shot but is not counted as a hit.
                int stagger = (damage << 1) / 3;
                victim.Stagger += stagger;
                victim.StaggerLoad = (short)(victim.StaggerLoad + stagger);
                victim.LastHit = hitPoint;
                if (damage != 0)
                {
                    hits++;
                }
                match.HitLight = hitPoint;
                match.HitLightLevel = 16;
                victim.HitStun = (short)((damage / 3) + 12);
                bestPoint = hitPoint;
                bestDamage = damage;
                shot.Active = 0;
                // Only the first shot that makes contact is applied on each call.
                break;
            }
        }
        for (int i = 0; i < 16; i++)
        {
            ref var volume = ref attacker.Volumes[i];
            // Only live volumes with Shape bit 0 clear, meaning a swept previous edge, are tested.
            if (volume.State != 1 || (volume.Shape & 1) != 0)
            {
                continue;
            }
            bool contact = false;
            int hx = match.HitX, hz = match.HitZ;
            // A single-point volume sweeps its start point at its own height. A two-point volume
            // uses the mean Y of its four corners and the edge tests.
            if ((volume.Shape & 2) != 0)
            {
                if (bottom.Y < volume.Start.Y && volume.Start.Y < top.Y)
                {
                    hitPoint = AxisPoint(top, bottom, volume.Start.Y);
                    contact = SegmentHit(
                        volume.PreviousStart.X, volume.PreviousStart.Z,
                        volume.Start.X, volume.Start.Z,
                        hitPoint.X, hitPoint.Z,
                        radius,
                        ref hx, ref hz);
                }
            }
            else
            {
                int itemY = (volume.Start.Y
                    + volume.PreviousStart.Y
                    + volume.End.Y
                    + volume.PreviousEnd.Y) / 4;
                if (bottom.Y < itemY && itemY < top.Y)
                {
                    hitPoint = AxisPoint(top, bottom, itemY);
                    contact = QuadNear(
                        volume,
                        hitPoint.X,
                        hitPoint.Z,
                        radius,
                        ref hx,
                        ref hz);
                }
            }
            // match.HitX and HitZ are updated whether or not there was contact.
            match.HitX = hx;
            match.HitZ = hz;
            if (!contact)
            {
                continue;
            }
            // Closing the attacker's VolumeOpen ends its current hit window, so later frames of
            // that event write no volumes.
            attacker.Flags &= ~BattlingFighterFlags.VolumeOpen;
            var stoppedPoint = hitPoint;
            // The reported point takes the sweep result in XZ and the axis height in Y.
            stoppedPoint.X = match.HitX;
            stoppedPoint.Z = match.HitZ;
            int damage;
            // A guarded hit halves damage, lights at level 4, flashes 192 and sets GuardedHit. A
            // clean hit plays the volume's own sound, records effect 0, lights at 16 and clears
            // GuardedHit.
            if (victim.Flags.HasFlag(BattlingFighterFlags.Guarding))
            {
                match.Record(BattlingPresentationKind.Sound,
                    victim.Index,
                    stoppedPoint, 15, 1);
                match.HitLight = stoppedPoint;
                match.HitLightLevel = 4;
                victim.HitFlash = 192;
                victim.Marks |= BattlingFighterMarks.GuardedHit;
                damage = volume.Damage >> 1;
            }
            else
            {
                match.Record(BattlingPresentationKind.Sound,
                    victim.Index,
                    stoppedPoint, volume.Sound, 1);
                match.Record(BattlingPresentationKind.Effect,
                    victim.Index,
                    stoppedPoint, 0, 0);
                match.HitLight = stoppedPoint;
                match.HitLightLevel = 16;
                victim.HitFlash = 255;
                victim.Marks &= ~BattlingFighterMarks.GuardedHit;
                damage = volume.Damage;
            }
            // Melee stun equals damage, and stagger is six fifths of it: damage 20 gives HitStun
            // 20 and stagger 24.
            victim.HitStun = (short)damage;
            int stagger = (damage * 6) / 5;
            victim.StaggerLoad = (short)(victim.StaggerLoad + stagger);
            victim.Stagger += stagger;
            victim.LastHit = stoppedPoint;
            if (damage != 0)
            {
                hits++;
            }
            // The melee result replaces the projectile's only when it deals more damage. In that
            // case the stored point is the volume's start, not the contact point.
            if (bestDamage < damage)
            {
                bestPoint = volume.Start;
                bestDamage = damage;
                reaction = volume.Kind;
            }
            // Retiring after contact frees every live volume of the attacker, not just the one
            // that hit.
            RetireVolumes(attacker);
            break;
        }
        // PendingReaction is 0 for no hit and otherwise the reaction plus one, so reaction 0 still
        // registers. HitsTaken grows by one per call with any hit, not once per hit.
        if (hits == 0)
        {
            victim.PendingReaction = 0;
            return;
        }
        victim.PendingReaction = reaction + 1;
        victim.DamageTaken = bestDamage;
        victim.HitPosition = bestPoint;
        victim.HitsTaken++;
    }
}
