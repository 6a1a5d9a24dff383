using System.Numerics;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>
/// SLUS_012.28 8006db30..8006e698, pose write 8007e814..8007eb84: build the view from the eased positions (80072e84)
/// and the movement presets the script's camera commands store (80072a38); both share the global view path
/// 8007e8c0.
/// </summary>
public sealed class FieldCamera
{
    /// <summary>
    /// Ease steps the drawn target by the gap over this rate, and leaves whole-unit gaps smaller
    /// than the rate alone.
    /// </summary>
    public int TargetRate = 8;

    public int EyeRate = 8;

    /// <summary>
    /// Tail forces both response rates to 1 for this many frames, so the eased positions land on
    /// their goals at once.
    /// </summary>
    public int Release = 2;

    public int Heading = 0x800;

    /// <summary>
    /// Heading in 16.16 form. A turn adds 64 &lt;&lt; 16 for 8 frames, exactly 0x200 or one sector,
    /// so this stays level with HeadingGoal when both start equal.
    /// </summary>
    public int HeadingFixed = 0x800 << 16;

    public int HeadingGoal = 0x800;

    public int Pitch = 30;

    public int Distance = 512;

    /// <summary>
    /// 1 &lt;&lt; 28 is 4096 in the integer part of a 16.16 component.
    /// </summary>
    public Fixed3 Up = new(0, 1 << 28, 0);

    public int WorldScale = 0x3000;

    // Scope 9 field zoom factors (unit 4096; 16318/16234/16148/14582/12544, the 961900 shelf); the loaded-world
    // preset is baked into FieldFreeCamera.StartWorld.
    public int Zoom = 0x1000;

    // The 80072a38 directive values: a movement preset the script builds from the camera states (the follow
    // camera above), and the walkmesh bounding rectangle its per-frame clamp path reads; the field header's
    // 20-byte camera record supplies both defaults (field archive parse).
    public short AreaX = 1;

    public short AreaZ = 1;

    public short AreaWidth = 1;

    public short AreaDepth = 1;

    // One 8-byte 80072a38 directive record: two signed pixel vectors, integer-part copied; ticks outside 1..0x7f
    // fall back to 45.
    public Fixed3 TargetStart;

    public Fixed3 TargetEnd;

    public Fixed3 EyeStart;

    public Fixed3 EyeEnd;

    public int Moving;

    public int TargetTicks;

    public int EyeTicks;

    // The remaining trackers: the track from the two endpoints (target word 800b5ec4, eye 800b5ed4).
    public Fixed3 TargetTrack;

    public Fixed3 TargetStep;

    public Fixed3 EyeTrack;

    public Fixed3 EyeStep;

    // The remaining MOVING_CAMERA trackers: the mode word the 80072a38 directive writes first
    // (0 follow, 1 queued move, plus the snapshot mode that keeps the started pose), the flag word at rec+4
    // whose bits gate the zoom 16, the rotation 32768 and the height 128 write (800b5ec8), the heading slew
    // (8007cc94/.cc90/.cc8c/.cc88) and the projection-return block the blank/reposition return pairs with.
    public int Mode;

    public int FollowFlags;

    public int ZoomTicks;

    public int ZoomFixed;

    public int ZoomStep;

    public int DistanceTicks;

    public int DistanceFixed;

    public int DistanceStep;

    // MOVING_CAMERA with the shake bit (offset 8 bit 2, a8006d28): the packed width/depth/height ranges at
    // 800b5ee4 (channel i at bits 8i), the fractional countdown word at 800b5ee0 and the duration that adds the
    // movement ticks unless the extend bit is set (the random offset path near 8006e03c).
    public int ShakeActive;

    public int ShakeTicks;

    public int ShakeEnds;

    public Fixed3 Shake;

    public Fixed3 ShakeStep;

    public Fixed3 ShakeOffset;

    // The sentinel-track bit at offset 10 bit 8 (tail: the focus height holds across key resets) and the
    // projection-return block the blank/reposition return pairs with.
    public int TrackHeight;

    public int RotationStops;

    public int RotationAvoid;

    public int RotationStep;

    public int RotationFrames;

    // The follow-loop increments the view heading word every guest frame (DHHR from 8006e1f8, DHHH at
    // 8006e2c0), so the module's dithered draw pass reads the camera's own angle with no published value; the
    // port's view (WorldAngleY) equals the eased state angle now that the runtime times hold in GTE waits and
    // the per-iteration camera frame (ViewHeading collapsed into Heading, 8006e1c0/8006e2c0).
    // HeadingMoved is the frame's rotate return; the projection return values feed the shake's HorizontalHeight
    // translation.
    public bool HeadingMoved
    {
        get;
        private set;
    }

    public int ViewHeading;

    public int DrawnViewHeading;

    public int DrawnPitch;

    public int Projection;

    public int SnapshotHeading;

    public int SnapshotPitch;

    public int SnapshotDistance;

    public int SnapshotScale;

    public int FollowFrames;

    public int ReturnFrames;

    // The view the script's position getters return (800b5ee8/.eee), which the general reference reads through at
    // 800a92c0: the HUD markers and the shadow caster read the view presentation. These track the drawn state
    // offset by the shake, and hold while the state is re-aimed and another camera command runs (8006db30);
    // 80072e84 does not refresh them (its caller computed).
    public Fixed3 ViewEye;

    public Fixed3 ViewTarget;

    private Fixed3 _keptEye;

    private Fixed3 _keptTarget;

    private bool _kept;

    public bool ViewTaken => _kept;

    // 8007e8c0 with is-sub 0 reads the state's own FOG and FAR words (its own globals 8007e8a0/8007e8b0), not the
    // module's light path the field still owns here; the kernel slot still returns undone at 0xff24(0).
    // The view transform chain in launch order: the roll and the state's own angle (800b5edc at 800a917c), the
    // sweep's look-at between them (SnapshotLookAt in the placement trajectory setup), then the roll, world
    // position, world angle and world scale compositions the global transform stages (800a917c). Matrix-owned:
    // zero rotation and offset leave the matrix bit for bit zero and the stock path unchanged (the button router's
    // per-frame transform reset). Zero has no runtime evidence (the six-field flag is unmeasured); the request is
    // always non-null, as s_p1 always exists here.
    // 8007e8c0's caller-state section (left entry 255024: block 8009ba44 +16/18/1a; the chain's own derivation
    // comment mis-assigns its offset 12). Both carriers move only in their own paths.
    public short RollX;

    public short RollY;

    public short RollZ;

    public short WorldAngleX;

    public short WorldAngleY;

    public short WorldAngleZ;

    public short WorldOffsetX;

    public short WorldOffsetY;

    public short WorldOffsetZ;

    public Fixed3 EyeDrawn;

    public Fixed3 TargetDrawn;

    public Fixed3 EyeGoal;

    public Fixed3 TargetGoal;

    // The content block's own sweep angles (offset 20/22): the follow camera's eye orbit.
    public short AngleX;

    public short AngleZ;

    public int PitchTicks;

    public int PitchFixed;

    public int PitchStep;

    public int Actor;

    public int HeightHeld;

    /// <summary>
    /// One camera frame by mode: 1 advances the queued tracks, 0 follows the actor and relaxes the response rates
    /// every fourth frame, 2 follows until the eased positions reach the follow goal or 65 frames pass; the tail
    /// then runs for every mode. Returns whether a response rate changed.
    /// </summary>
    public bool Frame(IFieldHost host)
    {
        // Only the low halfword counts; any other mode runs just the tail.
        int mode = (short)Mode;
        bool starting = false;
        HeadingMoved = false;
        if (mode == 1)
        {
            FollowFrames = 0;
            ReturnFrames = 0;
            AdvanceTracks();
        }
        else if (mode == 0)
        {
            ReturnFrames = 0;
            // Relaxes on the first follow frame and every fourth after: a rate below 9 becomes 8,
            // anything else drops by 2, so 14 goes 12, 10, 8.
            if ((FollowFrames & 3) == 0)
            {
                int targetRate = TargetRate < 9 ? 8 : TargetRate - 2;
                int eyeRate = EyeRate < 9 ? 8 : EyeRate - 2;
                starting = targetRate != TargetRate || eyeRate != EyeRate;
                TargetRate = targetRate;
                EyeRate = eyeRate;
            }

            FollowFrames++;
            Follow(host);
        }
        else if (mode == 2)
        {
            FollowFrames = 0;
            ReturnFrames = ReturnFrames + 1;
            // After 65 return frames the mode falls back to follow, but this frame still follows;
            // the check below then sees mode 0 and does nothing.
            if (ReturnFrames >= 65)
                Mode = 0;

            Follow(host);
            if ((short)Mode == 2 &&
                Near(TargetGoal, TargetDrawn) &&
                Near(EyeGoal, EyeDrawn))
            {
                // The return command reads positions under its own unsettled state; once the eased tracks reach
                // the follow goal the port returns the state to follow.
                Mode = 0;
            }
        }

        // Tail stays on the left so it runs every frame; with the operands swapped a rate change
        // would skip it.
        return Tail(host) || starting;
    }

    /// <summary>
    /// Slew the state's heading word under the rotation block. The sector is the heading's 512-unit eighth
    /// ((heading &amp; 0xfff) >> 9); a sector in the avoid or stop masks turns the heading one sector toward the
    /// nearest free one, clockwise first, and the pad's turn bits step one sector when the target is free.
    /// </summary>
    public bool Rotate(int pad)
    {
        int previous = Heading;
        // An avoid or stop mask with all eight sector bits set turns rotation off, pad turns
        // included. Otherwise at least one sector is free, so Free always finds one.
        bool active = (RotationAvoid & 0xff) != 0xff && (RotationStops & 0xff) != 0xff;

        bool settle;
        // A turn in progress blocks every new turn, forced or by pad, until its eight frames run
        // out.
        if (active && (short)RotationFrames == 0)
        {
            if ((SectorBits[(Heading & 0xfff) >> 9] & RotationAvoid) != 0)
            {
                // If a step direction is already set it is kept and the eight frames re-arm;
                // HeadingGoal moves one sector in the step's direction.
                if (RotationStep != -(64 << 16) && RotationStep != 64 << 16)
                {
                    RotationStep = 64 << 16;
                }

                HeadingGoal += RotationStep < 0 ? -0x200 : 0x200;

                RotationFrames = 8;
            }

            int current = (Heading & 0xfff) >> 9;
            if ((SectorBits[current] & RotationStops) != 0)
            {
                int clockwise = Free(RotationStops, current, 1);
                int counterClockwise = Free(RotationStops, current, -1);

                // A tie goes clockwise.
                if (counterClockwise < clockwise)
                {
                    RotationStep = -(64 << 16);
                    HeadingGoal -= 0x200;
                }
                else
                {
                    RotationStep = 64 << 16;
                    HeadingGoal += 0x200;
                }

                RotationFrames = 8;
            }
        }

        // Pad bit 0x4 turns one sector counterclockwise and 0x8 clockwise; FollowFlags bit 15
        // locks both, and a stop sector as the target refuses the turn. With both pressed 0x4
        // wins, as its eight frames fail the second check. A heading of 0x100 minus 0x200 wraps to
        // 0xf00, sector 7.
        if (active && (pad & 0x4) != 0 && (FollowFlags & (1 << 15)) == 0 && (short)RotationFrames == 0 &&
            (SectorBits[(((short)Heading - 0x200) & 0xfff) >> 9] & RotationStops) == 0)
        {
            RotationStep = -(64 << 16);
            RotationFrames = 8;
            HeadingGoal -= 0x200;
        }

        if (active && (pad & 0x8) != 0 && (FollowFlags & (1 << 15)) == 0 && (short)RotationFrames == 0 &&
            (SectorBits[(((short)Heading + 0x200) & 0xfff) >> 9] & RotationStops) == 0)
        {
            RotationStep = 64 << 16;
            RotationFrames = 8;
            HeadingGoal += 0x200;
        }

        // During a turn Heading follows the fixed-point slew; on the frame the count reaches zero,
        // and on every frame with no turn, it snaps to HeadingGoal.
        settle = true;
        if ((short)RotationFrames != 0)
        {
            HeadingFixed += RotationStep;
            Heading = (short)(HeadingFixed >> 16);
            RotationFrames = (short)(RotationFrames - 1);
            settle = (RotationFrames & 0xffff) == 0;
        }

        if (settle)
            Heading = (short)HeadingGoal;

        return Heading != previous;
    }

    // One sector per step from the current one, per the direction.
    private static int Free(int stops, int sector, int direction)
    {
        // sector & 7 wraps both ways, so stepping -1 from sector 0 reaches 7. Rotate only calls
        // this from a stop sector, so index 0 never returns there.
        for (int index = 0; index < 8; index++)
        {
            if ((SectorBits[sector & 7] & stops) == 0)
                return index;
            sector += direction;
        }

        return 0;
    }

    private bool Tail(IFieldHost host)
    {
        bool targetChanged = false;

        if ((FollowFlags & (1 << 4)) != 0)
        {
            // N ticks give N distance steps; the flag clears on the following frame, when the
            // count goes below zero.
            if ((short)DistanceTicks != 0)
            {
                DistanceFixed += DistanceStep;
                Distance = DistanceFixed >> 16;
            }

            DistanceTicks = (short)(DistanceTicks - 1);
            if ((short)DistanceTicks < 0)
            {
                FollowFlags &= ~(1 << 4) & 0xffff;
                DistanceTicks = 0;
            }
        }

        if (Release != 0)
        {
            targetChanged = TargetRate != 1 || EyeRate != 1;
            TargetRate = 1;
            EyeRate = 1;
            Release--;
        }

        // Easing runs after the release so that rates of 1 take effect this same frame.
        Ease();

        // Cleared every frame, so an inactive shake adds nothing to the view.
        ShakeOffset = default;
        if ((short)ShakeActive != 0)
        {
            if ((short)ShakeTicks != 0)
                Shake = new(Shake.X + ShakeStep.X, Shake.Y + ShakeStep.Y, Shake.Z + ShakeStep.Z);
            else if ((short)ShakeEnds != 0)
            {
                // Once the ramp ticks are spent, a set end word drops the shake, and this frame's
                // offsets come out zero.
                Shake = default;
                ShakeActive = 0;
                ShakeEnds = 0;
            }

            // The random scales the whole-unit amplitude, and TakeView adds the product unshifted
            // to the 16.16 drawn positions: amplitude 11 times 3 moves the view by 33/65536 units.
            int randomX = host.KernelRandom() * (short)(Shake.X >> 16);
            int randomY = host.KernelRandom() * (short)(Shake.Y >> 16);
            int randomZ = host.KernelRandom() * (short)(Shake.Z >> 16);

            // Retail only stops a random once it goes negative (channel 0
            // stays negative 651 ticks while X holds 11, ![0x8007dc74,4]=11); the rate stays untouched and
            // the stopped channel's cast offset is zero, not the last nonzero value.
            Shake = new(randomX < 0 ? 0 : Shake.X, randomY < 0 ? 0 : Shake.Y, randomZ < 0 ? 0 : Shake.Z);

            ShakeOffset = new(Math.Max(0, randomX), Math.Max(0, randomY), Math.Max(0, randomZ));
            if ((short)ShakeTicks > 0)
                ShakeTicks = (short)(ShakeTicks - 1);
        }

        // Rotate can leave Heading outside 0..4095 after a short cast or a goal snap; HeadingGoal
        // and HeadingFixed are not masked.
        Heading &= 0xfff;
        return targetChanged;
    }

    // The two guarded sub-updates at 8007afc8/8007affc, rollover before slot write.
    private void AdvanceTracks()
    {
        // Bit 0 drives the target track and bit 1 the eye track. N ticks give N steps, then the
        // bit clears; the goal copies the track on every frame the bit is set.
        int moving = Moving & 0xffff;
        if ((moving & 0x1) != 0)
        {
            if ((short)TargetTicks != 0)
                TargetTrack = new(TargetTrack.X + TargetStep.X, TargetTrack.Y + TargetStep.Y, TargetTrack.Z + TargetStep.Z);

            TargetTicks = (short)(TargetTicks - 1);
            if ((TargetTicks & 0xffff) == 0)
                Moving = moving & ~0x1;

            TargetGoal = TargetTrack;
        }

        // Moving is re-read so that the eye's clear below cannot put back a target bit cleared
        // above.
        moving = Moving & 0xffff;
        if ((moving & 0x2) != 0)
        {
            if ((short)EyeTicks != 0)
                EyeTrack = new(EyeTrack.X + EyeStep.X, EyeTrack.Y + EyeStep.Y, EyeTrack.Z + EyeStep.Z);

            EyeTicks = (short)(EyeTicks - 1);
            if ((EyeTicks & 0xffff) == 0)
                Moving = moving & ~0x2;

            EyeGoal = EyeTrack;
        }
    }

    private static bool Near(Fixed3 goal, Fixed3 drawn)
    {
        // Only whole-unit X and Z are compared; height is ignored, and near means within 128
        // units.
        int deltaX = (short)(goal.X >> 16) - (short)(drawn.X >> 16);
        int deltaZ = (short)(goal.Z >> 16) - (short)(drawn.Z >> 16);
        return BattlingMath.Length(new BattlingVector(deltaX, deltaZ, 0)) < 128;
    }

    // The frame's view: the drawn eye and target offset by the shake. A held view (no start frames left) keeps
    // the previous frame's pair, so the published view trails the drawn state by one frame.
    public void TakeView(int startFrames)
    {
        var eye = new Fixed3(EyeDrawn.X + ShakeOffset.X, EyeDrawn.Y + ShakeOffset.Y, EyeDrawn.Z + ShakeOffset.Z);
        var target = new Fixed3(TargetDrawn.X + ShakeOffset.X, TargetDrawn.Y + ShakeOffset.Y,
            TargetDrawn.Z + ShakeOffset.Z);

        // The first call has nothing kept, so it always publishes the current pair.
        if (startFrames != 0 || !_kept)
        {
            ViewEye = eye;
            ViewTarget = target;
        }
        else
        {
            ViewEye = _keptEye;
            ViewTarget = _keptTarget;
        }

        // The pair is kept on every call, held or not.
        _keptEye = eye;
        _keptTarget = target;
        _kept = true;
    }

    // The roll composed with the look-at, the world offset rotated into the translation, then the world angle
    // and the world scale.
    public GteMatrix ViewMatrix(Fixed3 eye, Fixed3 target)
    {
        GteMatrix roll = PsxGte.RotMatrix(RollX, RollY, RollZ);
        GteMatrix look = PsxGte.LookAt(eye, target, Up);
        GteMatrix view = PsxGte.CompMatrix(roll, look);
        (int offsetX, int offsetY, int offsetZ) = PsxGte.RotTrans(view, WorldOffsetX, WorldOffsetY, WorldOffsetZ);
        GteMatrix world = PsxGte.MulMatrix(view, PsxGte.RotMatrix(WorldAngleX, WorldAngleY, WorldAngleZ));
        // The offset was rotated by roll and look-at only, so the world angle never turns it;
        // these writes replace whatever translation the multiply produced.
        world.TX = offsetX;
        world.TY = offsetY;
        world.TZ = offsetZ;
        return PsxGte.ScaleMatrix(world, WorldScale, WorldScale, WorldScale);
    }

    /// <summary>
    /// Any focus other than Target selects the eye fields, here and in the setters below.
    /// </summary>
    public Fixed3 Start(CameraFocus focus) => focus == CameraFocus.Target ? TargetStart : EyeStart;

    public Fixed3 End(CameraFocus focus) => focus == CameraFocus.Target ? TargetEnd : EyeEnd;

    public void SetStart(CameraFocus focus, Fixed3 value)
    {
        if (focus == CameraFocus.Target)
            TargetStart = value;
        else
            EyeStart = value;
    }

    public void SetEnd(CameraFocus focus, Fixed3 value)
    {
        if (focus == CameraFocus.Target)
            TargetEnd = value;
        else
            EyeEnd = value;
    }

    public int Ticks(CameraFocus focus) => focus == CameraFocus.Target ? TargetTicks : EyeTicks;

    // Follow a player hold (80074c94): the target tracks the actor position, the eye sits an orbit purely east
    // of it and forward how the heading dictates, both at the walkmesh height of their point: the target from
    // the surface under the point (80074e50 hands the loader's original target node to 8007434c), the eye from
    // the walk layer fields under its own flags bit 14 (8007434c).
    // Render walk height: the field file's own MD3 walk words (8006a920) are state, not the local render
    // record's height word; the walk record at 8006a2bc owns the banked variant. The eye walks its ground segment
    // toward the target, not the target's point, so the orbit stays right on the band edge.
    private void Follow(IFieldHost host)
    {
        // The hold's pad stop here (8006e1f8; an armed stop skips the pad sample and the rotate block
        // zeroes the pair at 8006e200, a no-op over zero increments: the rotation sets 0x8006d258/.268,
        // which nothing sets).
        HeadingMoved = Rotate(host.Buttons & 0xffff);

        // There is no fallback: a field without a walkmesh throws.
        FieldWalkmesh walkmesh = host.Walkmesh ?? throw new InvalidOperationException(
            "The follow camera (80072a38) needs the field's walkmesh.");

        // Only the low halfword of Actor names the actor.
        int actorExtended = Actor & 0xffff;
        FollowPoint(walkmesh, host.ActorPosition(actorExtended), host.ActorWalkHeight(actorExtended));

        // Bit 14 set skips the walk-layer height write (keep the-other-placement's own height).
        if ((FollowFlags & (1 << 14)) == 0)
        {
            // This runs after FollowPoint has placed the orbit, and only lowers the eye goal's Y
            // to a smaller ground value; with no surface under the eye Ground gives 0, so a
            // positive Y drops to 0.
            int walk = Ground(walkmesh, (short)(EyeGoal.X >> 16), (short)(EyeGoal.Z >> 16));
            if (walk < (short)(EyeGoal.Y >> 16))
                EyeGoal = EyeGoal with { Y = walk << 16 };
        }
    }

    // The ground height under a point: the walk layer's own surface function (the base field's 8007cd80/8007b1c4
    // on layer 800afb54 - 1), 0 overhead. Follow's eye-height branch hands it the eye's settled goal words,
    // not the target's; FieldLoop's render pass stages its own walk record height (0x8006a2bc) onto the local
    // pair, which the projection transform then translates, so both readings sit at the same walk heights
    // because the fields share the band.
    private static int Ground(FieldWalkmesh walkmesh, int x, int z)
        => LastLayer(walkmesh).Surface(x, z, out int height) >= 0 ? height : 0;

    /// <summary>
    /// The eye's polar position around its target (80074c94, inlined original; the five-argument prototype at
    /// the import table merged its expanded form). 80071e84's inverse spherical placement; every coefficient is a
    /// verified built-in body. (angleX, heading, angleZ) is the camera's world angle (the hold's roll). A
    /// line test through the real loop measured its margin at ~50 units (eye at the face plane,
    /// target under it, one guest frame of trajectory); the follow carries no inward displacement.
    /// </summary>
    public static Fixed3 Orbit(Fixed3 origin, int pitch, int distance, int scale, short angleX, short heading,
        short angleZ)
    {
        // Pitch 30 gives 30 * 91 >> 3 = 341, plus 0xc00 = 3413.
        int sine = (pitch * 91 >> 3) + 0xc00;
        // With the default Zoom of 0x1000 the trailing * scale << 4 is exactly << 16, so the
        // bracketed value becomes the whole-unit part.
        int vertical = (-(BattlingMath.Cos(sine) * distance << 5) >> 16) * scale << 4;
        int horizontal = (BattlingMath.Sin(sine) * distance << 5 >> 16) * scale << 4;

        var position = new Fixed3(origin.X, vertical + origin.Y, horizontal + origin.Z);
        var matrix = default(BattlingMatrix);
        BattlingMath.RotMatrix(angleX, heading, angleZ, ref matrix);
        var probe = new BattlingVector(origin.X - position.X, origin.Y - position.Y, origin.Z - position.Z);
        BattlingMath.Apply(matrix, probe, out var rotated);
        // Y keeps the unrotated height; only X and Z take the rotated probe.
        return position with { X = rotated.X + origin.X, Z = rotated.Z + origin.Z };
    }

    /// <summary>
    /// The follow always walks the last layer; an empty layer list throws.
    /// </summary>
    private static WalkmeshLayer LastLayer(FieldWalkmesh walkmesh)
        => walkmesh.Layers.Length == 0
            ? throw new InvalidOperationException(
                "The follow camera's walk (8007cd80 / 8007b1c4 on layer 800afb54 - 1) has no walk layer.")
            : walkmesh.Layers[^1];

    private void FollowPoint(FieldWalkmesh walkmesh, Fixed3 position, int walkHeight)
    {
        // A true result means the walk from the clamped point toward the actor met a wall; the
        // target goal then sits where the line from the actor toward the clamped point crosses
        // that wall.
        if (AreaWalk(walkmesh, (short)(position.X >> 16), (short)(position.Z >> 16), out Edge edge, out Edge segment))
        {
            (short crossingX, short crossingZ) = Crossing(edge, segment);

            TargetGoal = TargetGoal with { X = crossingX << 16, Z = crossingZ << 16 };

            // A nonzero low byte keeps the target 0x20 units off the actor's Y on every frame.
            // Otherwise the walk height is taken once and held by HeightHeld until a frame whose
            // walk finds no wall clears it.
            if ((TrackHeight & 0xff) != 0)
            {
                TargetGoal = TargetGoal with { Y = position.Y - (0x20 << 16) };
            }
            else if (HeightHeld == 0)
            {
                // One-shot walk-height derivation at the actor's band-calling position.
                TargetGoal = TargetGoal with { Y = (short)walkHeight << 16 };
                HeightHeld = 1;
            }
        }
        else
        {
            HeightHeld = 0;
            TargetGoal = new(position.X, position.Y - (0x20 << 16), position.Z);
        }

        // The orbit uses this frame's pitch and zoom; the slews below apply from the next frame.
        EyeGoal = Orbit(TargetGoal, (short)Pitch, Distance, (short)Zoom, AngleX, (short)Heading, AngleZ);

        if ((FollowFlags & (1 << 0)) != 0)
        {
            int ticks = (short)ZoomTicks;
            if (ticks != 0)
            {
                ZoomFixed += ZoomStep;
                Zoom = (short)(ZoomFixed >> 16);
            }

            ZoomTicks = (short)(ticks - 1);
            if ((ZoomTicks & 0xffff) == 0)
                FollowFlags &= ~(1 << 0) & 0xffff;
        }

        if ((FollowFlags & (1 << 3)) != 0)
        {
            PitchFixed += PitchStep;
            Pitch = (short)(PitchFixed >> 16);

            PitchTicks = (PitchTicks - 1) & 0xffff;
            if (PitchTicks == 0)
                FollowFlags &= ~(1 << 3) & 0xffff;
        }
    }

    private bool AreaWalk(FieldWalkmesh walkmesh, int x, int z, out Edge edge, out Edge segment)
    {
        WalkmeshLayer layer = LastLayer(walkmesh);

        int left = AreaX;
        int right = AreaX + AreaWidth;
        int near = AreaZ;
        int far = AreaZ + AreaDepth;
        int clampedX = x < left ? left : right < x ? right : x;
        int clampedZ = z < near ? near : far < z ? far : z;

        int xz = WalkmeshLayer.Pack(x, z);
        int xzClamped = WalkmeshLayer.Pack(clampedX, clampedZ);
        segment = new((short)x, (short)z, (short)clampedX, (short)clampedZ);

        // With no surface under the clamped point the walk starts from triangle 0.
        int face = Math.Max(0, layer.Surface(clampedX, clampedZ, out int _));
        int step = 0;
        int current;
        int side;
        bool walled = false;
        WalkmeshTriangle triangle;

        do
        {
            current = face;
            triangle = layer.Triangles[current];
            int a = layer.Packed(triangle.A);
            int b = layer.Packed(triangle.B);
            int c = layer.Packed(triangle.C);

            // One bit per edge whose NormalClip against the destination is negative; 0 stops the
            // walk in this triangle.
            side = (BattlingMath.NormalClip(a, b, xz) < 0 ? 1 : 0) |
                   (BattlingMath.NormalClip(b, c, xz) < 0 ? 2 : 0) |
                   (BattlingMath.NormalClip(c, a, xz) < 0 ? 4 : 0);

            switch (side)
            {
                case 0:
                    // 255 makes the loop condition fail; if this triangle carries the band bit,
                    // step reads 256, not 240, and the walk reports no wall.
                    step = 255;
                    break;
                case 1:
                    face = triangle.AB;
                    break;
                case 2:
                    face = triangle.BC;
                    break;
                case 3:
                    // A corner: the pair's first boundary with the destination behind it wins, B/C over
                    // A/B/C (verified at the base field's exterior edge walk, Ghost Hotel's nine carriers
                    // and Cotton Lounge).
                    if (BattlingMath.NormalClip(b, xz, xzClamped) < 0)
                    {
                        face = triangle.AB;
                        side = 1;
                    }
                    else
                    {
                        face = triangle.BC;
                        side = 2;
                    }

                    break;
                case 4:
                    face = triangle.CA;
                    break;
                case 5:
                    if (BattlingMath.NormalClip(a, xz, xzClamped) < 0)
                    {
                        face = triangle.CA;
                        side = 4;
                    }
                    else
                    {
                        face = triangle.AB;
                        side = 1;
                    }

                    break;
                case 6:
                    if (BattlingMath.NormalClip(c, xz, xzClamped) >= 0)
                    {
                        face = triangle.CA;
                        side = 4;
                    }
                    else
                    {
                        face = triangle.BC;
                        side = 2;
                    }

                    break;
                // With all three bits set, face -1 ends the walk as walled, and side 7 reaches the
                // throw below.
                default:
                    face = -1;
                    break;
            }

            // The walk stops at the current triangle once the next one is missing or leaves the 0x800000 band.
            if (face < 0 || (layer.Triangles[face].MaterialFlags & 0x00800000u) == 0)
            {
                walled = true;
                break;
            }
        } while (++step < 240);

        // Reaching 240 steps without a wall still takes the current triangle's crossed edge as the
        // wall.
        if (!walled && step != 240)
        {
            edge = default;
            return false;
        }

        WalkmeshTriangle wall = layer.Triangles[current];
        (short first, short second) = side switch
        {
            1 => (wall.A, wall.B),
            2 => (wall.B, wall.C),
            4 => (wall.C, wall.A),
            _ => throw new InvalidOperationException(
                $"Follow camera walk (8007cd80): the walk from ({clampedX}, {clampedZ}) toward ({x}, {z}) stops " +
                $"in triangle {current} with side {side}, where retail returns -1 without writing the wall edge " +
                "(80072a38 then reads stale stack words).")
        };

        int v0 = first;
        int v1 = second;
        // Vertices are stored three per entry; the edge takes X at +0 and Z at +2.
        edge = new(layer.Vertices[v0 * 3], layer.Vertices[v0 * 3 + 2], layer.Vertices[v1 * 3], layer.Vertices[v1 * 3 + 2]);
        return true;
    }

    // The wall's and the walk's unit directions (4096 = 1) and the walk's run to the wall line; parallel lines
    // keep the segment start.
    private static (short X, short Z) Crossing(Edge edge, Edge segment)
    {
        BattlingMath.Normalize(edge.BX - edge.AX, 0, edge.BZ - edge.AZ, out BattlingDirection wall);
        BattlingMath.Normalize(segment.BX - segment.AX, 0, segment.BZ - segment.AZ, out BattlingDirection walk);

        // Both directions are in units of 4096, so >> 12 brings the cross product back to that
        // scale. 0 means the lines are parallel, and the crossing stays at the segment start, the
        // actor's point.
        int cross = walk.X * wall.Z - walk.Z * wall.X >> 12;

        int run = 0;
        if (cross != 0)
        {
            int numerator = (segment.AZ - edge.AZ) * wall.X - (segment.AX - edge.AX) * wall.Z;
            // int.MinValue / -1 throws OverflowException in C#, so that pair is handled apart and
            // keeps the numerator.
            run = numerator == int.MinValue && cross == -1 ? numerator : numerator / cross;
        }

        short x = (short)(segment.AX + (run * walk.X >> 12));
        short z = (short)(segment.AZ + (run * walk.Z >> 12));
        return (x, z);
    }

    // MOVING_CAMERA's two eases (80072e84): the rate square thresholds, the drawn position stepping toward its
    // goal by the gap over the rate, and the division sign rule.
    private void Ease()
    {
        int Axis(int drawn, int goal, int rate, int square)
        {
            // Equal whole units stop the axis; the fraction is not closed.
            if (drawn >> 16 == goal >> 16)
                return drawn;

            int delta = goal - drawn;
            // A gap whose whole-unit square is under the rate squared also stops: at rate 8 a gap
            // of 7 units holds, while 80 units moves 10.
            if ((delta >> 16) * (delta >> 16) < square)
                return drawn;

            // $0e0007: only rate 0 traps; rate -1 fits in the HI/LO pair exactly as the NegOverflow probe ran
            // it.
            if (rate == 0)
                throw new InvalidOperationException("Field camera easing (80072e84): a response rate of 0 divides by zero.");

            // Division truncates toward zero, so both directions step alike; int.MinValue / -1
            // would throw in C#, so that case is taken as the gap itself.
            return drawn + (delta == int.MinValue && rate == -1 ? delta : delta / rate);
        }

        int targetRate = TargetRate * TargetRate;
        int eyeRate = EyeRate * EyeRate;

        EyeDrawn = new(
            Axis(EyeDrawn.X, EyeGoal.X, EyeRate, eyeRate),
            Axis(EyeDrawn.Y, EyeGoal.Y, EyeRate, eyeRate),
            Axis(EyeDrawn.Z, EyeGoal.Z, EyeRate, eyeRate));
        TargetDrawn = new(
            Axis(TargetDrawn.X, TargetGoal.X, TargetRate, targetRate),
            Axis(TargetDrawn.Y, TargetGoal.Y, TargetRate, targetRate),
            Axis(TargetDrawn.Z, TargetGoal.Z, TargetRate, targetRate));
    }

    private static readonly byte[] SectorBits = [0x10, 0x20, 0x40, 0x80, 0x01, 0x02, 0x04, 0x08];

    private readonly record struct Edge(short AX, short AZ, short BX, short BZ);
}
