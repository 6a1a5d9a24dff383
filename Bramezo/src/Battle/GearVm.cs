/*
 * Interprets the byte programs that drive battle Gears and animates their skeletons. The
 * constructor fills a 118-entry handler table once. Start loads an animation's program and runs it
 * at once. Frame, each tick, puts the root on the ground, rebuilds matrices, advances every
 * skeleton track and the timeline, then calls Run. Run executes two-byte instructions (opcode,
 * argument) plus operands until a handler waits, stops or leaves. Handlers talk to Run only
 * through the GearRunFrame (Wait, Cursor, Left, Running, Controller, Flags) and to each other
 * through fixed offsets in the controller and skeleton records. Tracks come from one shared pool
 * and go back to it when they end or are released; group 255 marks a held track that pose commands
 * leave alone.
 */
using System;
using System.Collections.Generic;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Battle;

/// <summary>The interpreter battle Gear programs run in: the opcode handlers, the per-frame
/// controller integration, the skeleton tracks, pose transitions, timelines and matrices.</summary>
public sealed class GearVm
{
    public IGearHost Host { get; }
    public long Executed { get; private set; }
    /// <summary>
    /// Every track this class allocates comes from this pool and returns through Free. Allocate can
    /// yield null; Turn, the aim handlers and BoneTrack then start no track.
    /// </summary>
    public GearTrackPool TrackPool { get; set; } = new(256);
    /// <summary>
    /// Compared with +48 in Run while a condition resume (opcode 46) is armed; it is only needed
    /// then, and Condition throws if it is unset.
    /// </summary>
    public Func<GearController, int>? ConditionValue;
    /// <summary>
    /// The constructor installs Follow here (in RegisterBattle), so a different routine must be
    /// assigned after construction. Run calls it each pass while +58 is nonzero.
    /// </summary>
    public Action<GearController>? FrameAdjust;
    /// <summary>
    /// Called by Run after the instruction loop when opcode 2 found +53 already clear and set
    /// ActionEnded.
    /// </summary>
    public Action<GearController>? ActionEnd;
    /// <summary>
    /// Needed only by the aiming code paths (opcodes 66, 67, 79, 104, 117 and aim tracks); they
    /// throw if it is null.
    /// </summary>
    public BattlingArctangent? Arctangent;

    /// <summary>
    /// Read once when the type is initialised; when set to "1", Run prints each instruction's first
    /// bytes (at most 8) with the pass's flags and step.
    /// </summary>
    public static bool TraceGear = Environment.GetEnvironmentVariable("BRAMEZO_GEAR_TRACE") == "1";

    /// <summary>
    /// The controller passed is frame.Controller, which opcode 31 can switch for the rest of a
    /// pass. The frame's cursor already points past the opcode and argument bytes.
    /// </summary>
    public delegate void Handler(GearController controller, GearRunFrame frame);

    /// <param name="host">Everything outside the opcode semantics.</param>
    public GearVm(IGearHost host)
    {
        Host = host;
        // Set throws on a second handler for one opcode, so each opcode may be registered in only
        // one of these methods.
        RegisterFlow();
        RegisterMotion();
        RegisterTracks();
        RegisterBattle();
        RegisterCamera();
        RegisterClones();
        RegisterScreen();
        RegisterAttach();
    }

    /// <summary>The component of v along the normal of a and b, in units of scale.</summary>
    private static int Along(in BattlingVector v, in BattlingVector a, in BattlingVector b, int scale)
    {
        // The cross product of a and b is the normal of their plane; dotting v with it and
        // dividing by its length gives v's component along that normal.
        var product = BattlingMath.OuterProduct12(a, b);
        int dot = product.X * v.X + product.Y * v.Y + product.Z * v.Z;
        // The +1 keeps the divisor nonzero when a and b are parallel, so Divide cannot throw here.
        int length = BattlingMath.SquareRoot0(product.X * product.X + product.Y * product.Y + product.Z * product.Z) + 1;
        // With p = dot/length, (dot<<4)/length is 16p, the <<8 makes it 4096p, and dividing by
        // scale gives 4096p/scale. For example p = 100 with scale 4096 gives 100. The cast wraps
        // results outside the 16-bit range. Opcode 37 passes +1c as scale, which opcode 94 sets; a
        // zero scale throws in Divide.
        return (short)Divide((Divide(dot << 4, length) << 8), scale);
    }

    #region Attachment
    /// <summary>Place an attached Gear on its owner's bone: visibility follows the owner unless
    /// bit 4 of +4a is set, and the owner's matrices carry the attached root when +5d is set.</summary>
    public void Attach(GearController t)
    {
        // +5c holds the owner's slot; 255 is the value Clone, opcode 38 and the next lines use for
        // "no owner".
        var owner = Host.Gear(t.U8(0x5C));
        if (owner is null)
        {
            // Clears the link so later frames no longer look for the missing owner.
            t.Set8(0x5C, 255);
            return;
        }
        // +52 is also the byte Frame tests before it touches tracks, matrices or the timeline. So
        // a hidden owner also freezes its attachment.
        if ((t.U16(0x4A) & 16) == 0) t.Set8(52, owner.U8(52));
        // A hidden attachment keeps its old placement; nothing below runs.
        if (t.U8(52) == 0) return;
        var from = owner.Skeleton;
        var to = t.Skeleton;
        int bone = t.S16(0x5E);
        // Bone 0 means the owner's root and needs no check; any other bone must index an owner
        // record.
        if (bone != 0 && bone >= from.Count)
            throw new GearProgramException($"Gear {t.Name}: attached to bone {bone} of {owner.Name}'s {from.Count}-record skeleton.");
        // +5d comes from bit 1 of opcode 37's argument. When set, the attached root's rotations
        // are also carried by the owner's rotation.
        if (t.U8(0x5D) != 0)
        {
            // The parent rotation is the owner's root world rotation, or that times the bone's
            // world rotation. The default matrix passed as "into" leaves the product with a zero
            // translation.
            var parent = bone == 0
                ? from.Matrix(0, 0x2C)
                : Multiply(from.Matrix(0, 0x2C), from.Matrix(bone, 0x2C), default(BattlingMatrix));
            // Both the local (+0c) and world (+2c) root rotations are pre-multiplied by the
            // parent. Each keeps its own translation, and Store refreshes the sign word that
            // follows each matrix.
            Store(to, 0, 0x0C, Multiply(parent, to.Matrix(0, 0x0C), to.Matrix(0, 0x0C)));
            Store(to, 0, 0x2C, Multiply(parent, to.Matrix(0, 0x2C), to.Matrix(0, 0x2C)));
        }
        // The placement matrix is the owner's root local matrix, composed with the bone's world
        // matrix when a bone is given.
        BattlingMatrix matrix;
        if (bone != 0) BattlingMath.Compose(from.Matrix(0, 0x0C), from.Matrix(bone, 0x2C), out matrix);
        else matrix = from.Matrix(0, 0x0C);
        // The offset at +6a..+6e, which opcode 37 sets, is carried through that matrix to give the
        // attached root's point.
        var at = BattlingMath.ApplyShort(matrix, t.S16(0x6A), t.S16(0x6C), t.S16(0x6E), true);
        // The point goes both into the local matrix translation (+20..+28) and into the root
        // position (+5c..+64). The next BuildMatrices copies +5c into the root's world
        // translation, so the two stay in step.
        to.Set32(0, 0x20, at.X);
        to.Set32(0, 0x24, at.Y);
        to.Set32(0, 0x28, at.Z);
        to.Set32(0, 0x5C, at.X);
        to.Set32(0, 0x60, at.Y);
        to.Set32(0, 0x64, at.Z);
    }
    #endregion

    #region Registration and operations
    /// <summary>
    /// Clearing +53 first is what lets a later opcode 2 or 3 see that the action has already ended.
    /// </summary>
    private void EndAction(GearController c)
    {
        c.Set8(53, 0);
        Host.EndAction(c.Slot);
    }

    /// <summary>
    /// The target runs the source's program for the animation, with the host's current target mask
    /// stored at its +10a.
    /// </summary>
    private void StartFrom(GearController target, GearController source, int animation)
        => Start(target, animation, Host.Targets, source);

    /// <summary>Resolve a slot selector: 255 the first target, 254 the acting Gear, 253/249 this
    /// Gear, 252 its owner, 250 slot 31, 248/247 its clone pair; anything else is the slot itself.</summary>
    private int Select(GearController c, int selector)
    {
        // Only the low byte selects. Values outside the listed cases pass through unchanged as a
        // slot number.
        switch (selector & 0xff)
        {
            // Scans Host.Targets for its lowest set bit among slots 0..12. With no target set it
            // returns 13, which callers treat as out of range.
            case 255:
            {
                int targets = Host.Targets;
                int slot = 0;
                while (slot < 13 && (targets >> slot & 1) == 0) slot++;
                return slot;
            }
            case 254: return Host.ActingGear & 0xff;
            case 249:
            case 253: return c.Slot;
            case 252: return c.U8(33);
            case 250: return 31;
            // Multiplication binds first, so slot 1 gives 15 and 16. These are the same pair
            // Release frees with slot 1.
            case 248: return c.Slot * 2 + 13 & 0xff;
            case 247: return c.Slot * 2 + 14 & 0xff;
            default: return selector & 0xff;
        }
    }

    /// <summary>Handlers by opcode.</summary>
    private readonly Handler[] _handlers = new Handler[118];
    private void Set(int opcode, Handler handler)
    {
        // Two handlers for one opcode would silently replace each other, so duplicates fail when
        // the VM is built.
        if (_handlers[opcode] is not null) throw new InvalidOperationException($"Gear opcode {opcode:x2} has two handlers.");
        _handlers[opcode] = handler;
    }
    /// <summary>
    /// The unsigned cast also rejects negative opcodes.
    /// </summary>
    public bool Implemented(int opcode) => (uint)opcode < (uint)_handlers.Length && _handlers[opcode] is not null;

    /// <summary>The radius of the Gear in the slot; 0 when the slot holds none.</summary>
    private int Radius(int slot)
        => Host.Gear(slot) is { } body ? body.Radius() : 0;

    /// <summary>
    /// Scales a length by the Gear's motion scale and the root's z scale, both fixed point with
    /// 4096 as 1.0. For example, value 100 with MotionScale 4096 and z scale 8192 gives
    /// 4096*8192&gt;&gt;12 = 8192, then 100*8192&gt;&gt;12 = 200.
    /// </summary>
    private static int Reach(GearController c, int value)
        => (value * (c.MotionScale * c.Skeleton.S16(0, 0x50) >> 12)) >> 12;

    /// <summary>Set the goal to the arena point at the offset.</summary>
    private void ArenaGoal(GearController c, int offset)
    {
        // Zeroing the follow selector +58 stops Run's per-pass Follow from overwriting this goal.
        c.Set16(0x58, 0);
        // The three words at offset, +2 and +4 are the point's x, y and z. Opcodes 89 and 90
        // choose 12-byte entries from two tables starting at 1154 and 1148.
        c.Set16(0x88, Host.ArenaWord(offset));
        c.Set16(0x8A, Host.ArenaWord(offset + 2));
        c.Set16(0x8C, Host.ArenaWord(offset + 4));
    }

    /// <summary>The kernel arctangent; a program that aims needs it installed.</summary>
    private int Atan(int a, int b)
        => (Arctangent ?? throw new GearProgramException(
            "The Gear interpreter needs the kernel arctangent (8004b32c).")).Atan2(a, b);

    /// <summary>Move the goal (+88..+8c) to the followed actor: its bone (+5a) point offset by
    /// +64..+68, or the slot's home when there is no other Gear there.</summary>
    private void Follow(GearController c)
    {
        // +58 is the follow selector set by opcodes 82 and 88. Unlike Select, 255 scans the +10a
        // mask that Start stored, not Host.Targets. 254 keeps 16 bits of the acting Gear, and
        // 1..127 name slot+1 (5 follows slot 4). Other values leave slot 0.
        int target = c.S16(0x58);
        int slot = 0;
        if (target == 255)
        {
            int mask = c.U16(0x10A);
            while (slot < 13 && (mask >> slot & 1) == 0) slot++;
        }
        if (target == 254) slot = Host.ActingGear & 0xffff;
        if (target == 253) slot = c.Slot;
        if (target == 252) slot = c.U8(33);
        if (target == 250) slot = 31;
        if (target is >= 1 and <= 127) slot = target - 1;
        var actor = Host.Gear(slot);
        // Following itself, or a slot with no Gear, falls back to that slot's home point.
        if (actor is not null && slot != c.Slot)
        {
            var skeleton = actor.Skeleton;
            // Starts from the followed Gear's root local matrix and composes the bone's world
            // matrix onto it when +5a names a bone.
            var matrix = skeleton.Matrix(0, 0x0C);
            int record = c.S16(0x5A);
            if (record != 0)
            {
                var bone = skeleton.Matrix(record, 0x2C);
                BattlingMath.Compose(matrix, bone, out matrix);
            }
            // +64..+68 is the offset from that bone, in the bone's frame, so the goal moves and
            // turns with it.
            var biased = BattlingMath.ApplyShort(matrix, c.S16(0x64), c.S16(0x66), c.S16(0x68), true);
            c.Set16(0x88, biased.X);
            c.Set16(0x8A, biased.Y);
            c.Set16(0x8C, biased.Z);
            // If this Gear's root rotation track is an aim track (mode byte 7 or 8, from opcodes
            // 56/57), its point is refreshed too. Aiming then follows the moving goal instead of
            // the point captured when the track started.
            var at = c.Skeleton.Track(0, 0);
            if (at is not null && at.U8(2) is >= 7 and <= 8)
            {
                at.Set16(10, biased.X);
                at.Set16(12, biased.Y);
                at.Set16(14, biased.Z);
            }
        }
        else
        {
            var (x, y, z) = Host.Home(slot);
            c.Set16(0x88, x);
            c.Set16(0x8A, y);
            c.Set16(0x8C, z);
        }
    }

    public void FreeBundle(GearController c)
    {
        // With no bundle nothing happens, so repeated calls (opcode 6, Release) are harmless.
        if (c.Bundle is null) return;
        Host.ReleaseBundle(c);
        c.Set8(99, 0);
        c.Bundle = null;
    }

    /// <summary>Opcodes 101/102: start a camera track from the current target or eye to a point.</summary>
    private void CameraPoint(GearController c, GearRunFrame f)
    {
        var camera = Host.Camera;
        // Subject: high byte is the camera track, low byte the group. Auxiliary: high byte is the
        // axis, low byte the speed. Speed also picks the arena entry for tracks 244/245.
        int subject = f.U16(), auxiliary = f.U16();
        int track = subject >> 8, group = subject & 0xff;
        int axis = auxiliary >> 8, speed = auxiliary & 0xff;
        // Opcode 0x65 (101) moves from the camera target, 102 from the eye; the opcode also picks
        // camera track 7 or 8 below.
        BattlePoint previous = f.Opcode == 0x65 ? camera.Target : camera.Eye;
        // Resolves the track byte as a slot selector; it is only used in the last case, where the
        // camera follows a Gear.
        int kind = Select(c, track) & 0xff;
        int first = f.U16();
        // The duration passed on is the argument plus 2 for fixed points, and the argument alone
        // when following a Gear.
        int argument = 2;
        int x, y, z;
        // 244 and 245 read a point from two arena tables at 12 bytes per entry; the first operand
        // raises its height.
        if (track is 244 or 245)
        {
            int offset = (track == 245 ? 1148 : 1154) + speed * 12;
            x = Host.ArenaWord(offset);
            y = first + Host.ArenaWord(offset + 2);
            z = Host.ArenaWord(offset + 4);
        }
        else if (track == 246)
        {
            // 246 aims at this Gear's current goal, again raised by the first operand.
            x = c.U16(0x88);
            y = first + c.U16(0x8A);
            z = c.U16(0x8C);
        }
        else
        {
            // Here x carries the slot rather than a coordinate, and z is -1 unless 249 picks the
            // first targeted slot.
            argument = 0;
            x = kind;
            z = -1;
            var attacker = Host.Gear(kind);
            if (attacker is not null)
            {
                // The operand is a 4096-based fraction of the Gear's height. Adding 4095 before
                // the shift rounds negatives toward zero: first -100 with height 100 gives
                // (-10000+4095)>>12 = -2, where a plain shift would give -3.
                int scaled = (short)first * attacker.Height();
                y = (scaled < 0 ? scaled + 4095 : scaled) >> 12;
                if (track == 249)
                {
                    int victims = Host.Targets;
                    z = 0;
                    while (z < 13 && (victims >> z & 1) == 0) z++;
                }
            }
            else
            {
                int literal = (short)first;
                // With no Gear, the operand is divided by 64, rounding toward zero: -100 gives
                // (-37)>>6 = -1.
                y = (literal < 0 ? literal + 63 : literal) >> 6;
            }
        }
        // f.Opcode - 94 maps 101 to camera track 7 and 102 to track 8.
        camera.SetTrack(TrackPool, f.Opcode - 94, f.Argument + argument, group, previous.X, previous.Y, previous.Z,
            x, y, z, axis);
    }
    #endregion

    #region Opcode handlers
    private void RegisterFlow()
    {
        // Opcode 0 never advances: a program that reaches it stays there.
        Set(0, (_, f) => f.Wait());
        // Flags -1 marks a pass started by Start, or one in which an earlier handler just started
        // tracks. Timing opcodes hold on such a pass rather than act on stale flags.
        Set(1, (c, f) =>
        {
            if (f.Flags == -1) { f.Wait(); return; }
            int frames = f.S16();
            // +40 accumulates the ticks each pass covers; once it reaches the operand the counter
            // resets and execution continues. For example, frames 10 with one tick per pass
            // continues on the tenth pass.
            c.Set16(0x40, c.U16(0x40) + f.Step);
            if (c.S16(0x40) < frames) { f.Wait(); return; }
            c.Set16(0x40, 0);
            // Zeroing the step stops another opcode 1 later in the same pass from counting the
            // same ticks again.
            f.Step = 0;
        });
        Set(32, (_, f) =>
        {
            // 0x100 is set by End while any track on the skeleton is still running, so this waits
            // until every track has ended or looped.
            if (f.Flags == -1 || (f.Flags & 0x100) != 0) f.Wait();
        });
        Set(33, (c, f) =>
        {
            c.Group = f.Argument;
            // Bit 1 means a track of the group just set is still running, so this waits for that
            // group only.
            if (f.Flags == -1 || (f.Flags & 1) != 0) f.Wait();
        });
        Set(34, (c, f) =>
        {
            if (f.Flags == -1) { f.Wait(); return; }
            // Counts loop events: bit 1024 is a loop of any track, and bit 4 a loop of the named
            // group. The counter at +42 must reach the operand before execution continues.
            int count = f.S16();
            int bit = 1024;
            if (f.Argument != 255)
            {
                c.Group = f.Argument;
                bit = 4;
            }
            if ((f.Flags & bit) == 0) { f.Wait(); return; }
            c.Set16(0x42, c.U16(0x42) + 1);
            if (c.U16(0x42) < count) { f.Wait(); return; }
            c.Set16(0x42, 0);
        });
        Set(36, (c, f) => c.Set8(52, f.Argument & 1));
        // Opcodes 40 and 41 first wait until the record's rotation track (or, lacking one, its
        // translation track) is exactly at tick `point`. They then compare the goal distance,
        // divided by +8e, with the argument.
        Handler distance = (c, f) =>
        {
            int length = Distance(c);
            // A zero +8e is replaced by 1 so the division cannot fail.
            if (c.S16(0x8E) == 0) c.Set16(0x8E, 1);
            int word = f.U16();
            int record = word & 0xff, point = word >> 8;
            int scaled = Divide(length, c.S16(0x8E));
            var skeleton = c.Skeleton;
            bool reached;
            var rotation = skeleton.Track(record, 0);
            if (rotation is not null)
                reached = rotation.S16(0x10) == point;
            else
            {
                var translation = skeleton.Track(record, 1);
                reached = translation is not null && translation.S16(0x10) == (point & 0xff);
            }
            if (!reached) { f.Wait(); return; }
            bool near = scaled < f.Argument;
            // Opcode 40 holds until the scaled distance drops below the argument; 41 holds while
            // it is below. For example, distance 300, +8e 100 and argument 4 give 3, which lets 40
            // continue and makes 41 wait.
            if (f.Opcode == 40 ? !near : near) f.Wait();
        };
        Set(40, distance);
        Set(41, distance);
        // 42 holds until the goal is closer than +8e, and 43 until it is farther. 44 and 45 do the
        // same with a point read from three operands.
        Set(42, (c, f) => { if (Distance(c) >= c.S16(0x8E)) f.Wait(); });
        Set(43, (c, f) => { if (c.S16(0x8E) >= Distance(c)) f.Wait(); });
        Set(44, (c, f) => { if (PointDistance(c, f) >= c.S16(0x8E)) f.Wait(); });
        Set(45, (c, f) => { if (c.S16(0x8E) >= PointDistance(c, f)) f.Wait(); });
        Set(46, (c, f) =>
        {
            // Snapshots +8e into +48; Run jumps to the resume offset on the first pass where +48
            // is at least ConditionValue. Argument 0 disarms it.
            c.Set16(0x48, c.U16(0x8E));
            int offset = f.S16();
            c.ConditionResume = f.Argument != 0 ? f.Start + offset : -1;
        });
        Set(48, (_, f) =>
        {
            // Overwrites its own header with opcode 0, argument 0, and skips a two-byte operand.
            // The instruction runs once; any later arrival here halts on opcode 0. The change
            // lives in the program bytes for as long as that array is used.
            f.Program[f.Start] = 0;
            f.Program[f.Start + 1] = 0;
            f.Cursor += 2;
        });
        Set(49, (_, f) =>
        {
            // The counter block lies at a relative offset. Byte +1 is the limit and bytes +2..+3 a
            // little-endian 16-bit count that is bumped in place. While the new count is below the
            // limit, execution jumps to just past the block; otherwise it falls through. With
            // limit 3 and count 0, the jump is taken twice. Nothing here resets the count.
            int counter = f.Start + f.S16();
            if (counter < 0 || counter + 4 > f.Program.Length)
                throw new GearProgramException($"Gear 31 at 0x{f.Start:x}: its counter 0x{counter:x} is outside the program.");
            int limit = f.Program[counter + 1];
            int count = (short)(f.Program[counter + 2] | f.Program[counter + 3] << 8) + 1;
            f.Program[counter + 2] = (byte)count;
            f.Program[counter + 3] = (byte)(count >> 8);
            if ((short)count < limit) f.Cursor = counter + 4;
        });
        Set(50, (_, f) =>
        {
            int offset = f.S16();
            // Jumps are relative to the start of the jumping instruction, not to the cursor after
            // its operands.
            f.Cursor = f.Start + offset;
        });
        Set(52, (c, f) =>
        {
            int offset = f.S16();
            if (c.U8(34) == 0) f.Cursor = f.Start + offset;
        });
        Set(53, (_, f) =>
        {
            int offset = f.S16();
            // Jumps when the host's random value is at least 16384.
            if (Host.Random() >= 16384) f.Cursor = f.Start + offset;
        });
        Set(54, (c, f) =>
        {
            // +44 counts ticks and +46 is the limit. Run adds each pass's step and jumps to the
            // resume offset once the count reaches the limit; argument 0 disarms it.
            c.Set16(0x44, 0);
            c.Set16(0x46, f.U16());
            int offset = f.S16();
            c.TimerResume = f.Argument != 0 ? f.Start + offset : -1;
        });
        Set(55, (c, f) =>
        {
            int offset = f.S16();
            // Run checks this every pass. When the landing ground lies below the root's y value,
            // it snaps the root's y to the ground and jumps here.
            c.LandingResume = f.Argument != 0 ? f.Start + offset : -1;
        });
        Set(92, (c, f) =>
        {
            int offset = f.S16();
            var s = c.Skeleton;
            // Jumps only when the root sits exactly on the goal in all three axes.
            if (c.S16(0x88) == s.S32(0, 0x5C) && c.S16(0x8A) == s.S32(0, 0x60) && c.S16(0x8C) == s.S32(0, 0x64))
                f.Cursor = f.Start + offset;
        });
        Set(99, (c, f) =>
        {
            int offset = f.S16();
            // Starts a timeline stored in the program itself: no loop (+9a -1), frame 0, no
            // records yet, and the argument as the record count. CallReturn becomes the timeline
            // cursor just past the operand. Clearing TimelineData makes Timeline read the program.
            // Execution then jumps over the records to the offset.
            c.Set16(0x9A, -1);
            c.Set16(0x98, 0);
            c.Set16(0x9C, 0);
            c.Set16(0x9E, f.Argument);
            c.CallReturn = f.Cursor;
            c.TimelineData = null;
            f.Cursor = f.Start + offset;
        });
        Set(100, (c, f) => c.Set16(0x3E, f.U16()));
    }

    private void RegisterMotion()
    {
        Set(65, (c, f) =>
        {
            int x = f.U16(), y = f.U16(), z = f.U16();
            // Flags -1 makes a timing opcode later in this pass wait for the next frame's real
            // track flags instead of passing at once.
            f.Flags = -1;
            var s = c.Skeleton;
            // Turns the root relative to its current angles over the argument's ticks. The sums
            // are cast so they wrap as 16-bit angles.
            Turn(s, 0, f.Argument, (short)(s.U16(0, 0x54) + x), (short)(s.U16(0, 0x56) + y), (short)(s.U16(0, 0x58) + z));
        });
        // Opcodes 66 and 67 turn the root to face the goal. Yaw is atan2 of the negated offset,
        // and only 66 also pitches, by the height difference over the horizontal distance.
        Handler face = (c, f) =>
        {
            var s = c.Skeleton;
            var ratan = Arctangent ?? throw new GearProgramException("Gear 42/43 need the kernel arctangent table (ratan2 8004b32c).");
            int dx = c.S16(0x88) - s.S32(0, 0x5C);
            int dy = c.S16(0x8A) - s.S32(0, 0x60);
            int dz = c.S16(0x8C) - s.S32(0, 0x64);
            int pitch = 0;
            if (f.Opcode == 67) dy = 0;
            else pitch = ratan.Atan2(dy, Root(dx * dx + dz * dz));
            int yaw = ratan.Atan2(-dx, -dz);
            // If the goal is exactly at the root, nothing turns and the flags stay as they were,
            // though the arctangents have already been computed.
            if (dx == 0 && dy == 0 && dz == 0) return;
            f.Flags = -1;
            Turn(s, 0, f.Argument, (short)pitch, (short)yaw, 0);
        };
        Set(66, face);
        Set(67, face);
        Set(68, (c, f) =>
        {
            // Integrate adds +76..+7a (angular acceleration) to +70..+74 (angular speed) each
            // pass, and +82..+86 (linear acceleration) to +7c..+80 (linear speed). The opcodes up
            // to 78 set or add to these blocks: 68/69 angular speed, 70 angular acceleration,
            // 75/76 linear speed, 77/78 linear acceleration.
            for (int k = 0; k < 3; k++) c.Set16(0x70 + k * 2, f.U16());
        });
        Set(69, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x70 + k * 2, c.U16(0x70 + k * 2) + f.U16());
        });
        Set(70, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x76 + k * 2, f.U16());
        });
        // Byte 54 nonzero stops FollowGround from putting the root on the ground each frame.
        Set(72, (c, f) => c.Set8(54, f.Argument));
        Set(73, (c, f) =>
        {
            // Writes the root position directly from three signed operands.
            for (int k = 0; k < 3; k++) c.Skeleton.Set32(0, 0x5C + k * 4, f.S16());
        });
        Set(75, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x7C + k * 2, f.U16());
        });
        Set(76, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x7C + k * 2, c.U16(0x7C + k * 2) + f.U16());
        });
        Set(77, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x82 + k * 2, f.U16());
        });
        Set(78, (c, f) =>
        {
            for (int k = 0; k < 3; k++) c.Set16(0x82 + k * 2, c.U16(0x82 + k * 2) + f.U16());
        });
        Set(80, (c, f) =>
        {
            // A literal goal also stops following, so Follow does not replace it.
            c.Set16(0x58, 0);
            for (int k = 0; k < 3; k++) c.Set16(0x88 + k * 2, f.U16());
        });
        Set(117, (c, f) =>
        {
            int offset = f.S16();
            var s = c.Skeleton;
            var ratan = Arctangent ?? throw new GearProgramException("Gear 75 needs the kernel arctangent table (ratan2 8004b32c).");
            // Jumps when the root's yaw, in 12 bits, already equals the heading to the goal; that
            // heading uses the same formula as the face opcodes.
            if ((ratan.Atan2(s.S32(0, 0x5C) - c.S16(0x88), s.S32(0, 0x64) - c.S16(0x8C)) & 4095) == (s.U16(0, 0x56) & 4095))
                f.Cursor = f.Start + offset;
        });
    }

    private void RegisterTracks()
    {
        Set(8, (c, _) =>
        {
            // Frees every unheld track and stops the timeline; a negative +98 makes Timeline
            // return at once.
            ReleaseAll(c.Skeleton);
            c.Set16(0x98, -1);
        });
        Set(9, (c, f) => ReleaseGroup(c.Skeleton, f.Argument));
        // The mask picks channels: 7 frees rotation, translation and scale (10), 1 only rotation
        // (13), 2 only translation (14).
        Set(10, (c, f) => ReleaseRecord(c.Skeleton, f.Argument, 7));
        Set(13, (c, f) => ReleaseRecord(c.Skeleton, f.Argument, 1));
        Set(14, (c, f) => ReleaseRecord(c.Skeleton, f.Argument, 2));
        // Resets the pose after freeing unheld tracks: every record except the root gets zero
        // angles and positions and is marked dirty. The next BuildMatrices then rebuilds it.
        Set(11, (c, _) =>
        {
            var s = c.Skeleton;
            ReleaseAll(s);
            for (int r = 1; r < s.Count; r++)
            {
                for (int k = 0; k < 3; k++)
                {
                    s.Set16(r, 0x54 + k * 2, 0);
                    s.Set32(r, 0x5C + k * 4, 0);
                }
                s.Set8(r, 4, 1);
                s.Set8(r, 5, 1);
            }
        });
        Set(12, (c, _) =>
        {
            // Zeroes all speeds and accelerations at +70..+86, so Integrate stops moving and
            // turning the root.
            for (int at = 0x70; at < 0x88; at += 2) c.Set16(at, 0);
        });
        Set(16, (c, f) => StaticPose(c.Skeleton, Host.Pose(c, f.Argument, out _)));
        // The operand word is read before the skip check so the cursor moves past it either way.
        // Its high byte is the repeat flag and its low byte the group. Opcode 18 writes the pose's
        // static triples first, 17 instead starts the pose's timeline, and both set +8e from the
        // pose's reach word.
        Handler poseTrack = (c, f) =>
        {
            var data = Host.Pose(c, f.Argument, out bool skip);
            int word = f.U16();
            if (skip) return;
            TrackPose(c.Skeleton, data, word >> 8, word & 0xff, f.Opcode == 18);
            Reach(c, data);
            f.Flags = -1;
            if (f.Opcode == 17) PoseTimeline(c, data, word >> 8);
        };
        Set(17, poseTrack);
        Set(18, poseTrack);
        Set(19, (c, f) =>
        {
            // Word: low byte pose, high byte group. Timing: high byte ticks, low byte repeat. The
            // argument's bit 0 selects an approach transition over a linear one. The timeline is
            // stopped afterwards.
            int word = f.U16();
            int timing = f.U16();
            f.Flags = -1;
            var data = Host.Pose(c, word & 0xff, out _);
            TransitionPose(c.Skeleton, data, timing >> 8, f.Argument, timing & 0xff, word >> 8);
            c.Set16(0x98, -1);
        });
        Set(24, (c, f) =>
        {
            var data = Host.Pose(c, f.Argument, out _);
            PoseTimeline(c, data, f.S16());
        });
        Set(25, (c, _) => c.Set16(0x98, -1));
        Set(29, (c, f) =>
        {
            // Selector: low byte is channel and flags, high byte the mode. Word: low byte group,
            // high byte repeat. Then come start and target triples and the tick count.
            int selector = f.U16();
            int word = f.U16();
            var start = new[] { f.S16(), f.S16(), f.S16() };
            var target = new[] { f.S16(), f.S16(), f.S16() };
            int ticks = f.S16();
            f.Flags = -1;
            BoneTrack(c, f.Argument, selector & 0xff, selector >> 8, word & 0xff, word >> 8, start, target, ticks);
        });
        // Byte 55 picks the scaled path in BuildMatrices, both here and in Frame.
        Set(30, (c, f) => c.Set8(55, f.Argument));
        Set(35, (c, f) => Visibility(c.Skeleton, f.S16(), f.Argument));
        Set(39, (c, _) => BuildMatrices(c.Skeleton, c.MotionScale, c.U8(55) != 0));
        Set(64, (c, f) =>
        {
            short x = (short)f.U16();
            short y = (short)f.U16();
            short z = (short)f.U16();
            f.Flags = -1;
            Turn(c.Skeleton, 0, f.Argument, x, y, z);
        });
        Set(98, (c, f) =>
        {
            int record = f.S16();
            int x = f.S16(), y = f.S16(), z = f.S16();
            BoneWrite(c.Skeleton, record, f.Argument, x, y, z);
        });
        Set(38, (c, f) =>
        {
            // The selected slot becomes one bit, kept within 16 bits; only slots 0..12 are
            // visited. For example, selector 253 in slot 4 gives mask 16 and detaches slot 4
            // itself.
            int mask = 1 << (Select(c, f.Argument) & 31) & 0xffff;
            for (int slot = 0; slot < 13; slot++)
            {
                if ((mask >> slot & 1) == 0) continue;
                var gear = Host.Gear(slot);
                if (gear is not null) gear.Set8(0x5C, 255);
            }
        });
        // Opcodes 56 and 57 build an aim track on the root rotation channel, reusing an existing
        // one. Mode 7 (56) turns yaw and pitch, mode 8 (57) yaw only. Group 254 is not the held
        // group 255, so ReleaseAll frees it.
        Handler aim = (c, f) =>
        {
            int word = f.U16();
            var s = c.Skeleton;
            var t = s.Track(0, 0) ?? TrackPool.Allocate();
            if (t is null) return;
            t.InUse = true;
            t.Mode = (f.Opcode == 56 ? 0 : 1) + 7;
            t.Repeat = 0;
            t.Group = 254;
            t.Data = Array.Empty<byte>();
            int x = c.S16(0x88), y = c.S16(0x8A), z = c.S16(0x8C);
            int dx = x - s.S32(0, 0x5C), dy = y - s.S32(0, 0x60), dz = z - s.S32(0, 0x64);
            // +4 is the starting distance plus 1, so UpdateRotation can divide by it. +6 is the
            // base turn limit per tick, +8 the weight on distance, +10..+14 the goal, +16 the
            // growing counter and +18 its step per tick.
            t.Set16(4, Root(dx * dx + dy * dy + dz * dz) + 1);
            t.Set16(6, f.Argument);
            t.Set16(8, word & 0xff);
            t.Set16(10, x);
            t.Set16(12, y);
            t.Set16(14, z);
            t.Set16(16, 0);
            t.Set16(18, word >> 8);
            s.Tracks[0, 0] = t;
        };
        Set(56, aim);
        Set(57, aim);
        Set(61, (c, f) =>
        {
            // Byte 43 is the queue state Start uses. Values of 2 or more mean queued requests
            // exist, with source slots at 44.. and animations at 48...
            int queued = c.U8(43);
            if (queued < 2) return;
            bool found = false;
            for (int i = 1; i < queued; i++)
            {
                if (c.U8(47 + i) == f.Argument)
                {
                    found = true;
                    break;
                }
            }
            // Only an entry whose animation equals the argument releases the queue. Otherwise the
            // requests stay queued.
            if (!found) return;
            // Queueing is switched off before replaying, so each StartFrom really starts its
            // program. Replays run oldest first, and the last one to start sets this Gear's
            // program.
            c.Set8(43, 0);
            for (int i = 1; i < queued; i++)
            {
                var source = Host.Gear(c.U8(43 + i));
                if (source is not null) StartFrom(c, source, c.U8(47 + i));
            }
            // Left makes Run return without writing this frame's cursor back, because the replays
            // have already replaced the controller's program and cursor.
            f.Left = true;
        });
        // Skeleton byte 6 nonzero makes Rotate build that record's matrix in Y-X-Z order.
        Set(107, (c, f) => c.Skeleton.Set8(f.S16(), 6, f.Argument));
    }

    private void RegisterBattle()
    {
        FrameAdjust = Follow;
        Set(2, (c, f) =>
        {
            // If the action has already ended, the flag makes Run call ActionEnd after the loop.
            // Otherwise it waits for the host's pending work, then ends the action itself.
            if (c.U8(53) == 0) { f.ActionEnded = true; return; }
            if (Host.Pending() != 0) { f.Wait(); return; }
            EndAction(c);
        });
        Set(3, (c, f) =>
        {
            // Like 2, but an action that has already ended just falls through with no signal.
            if (c.U8(53) == 0) return;
            if (Host.Pending() != 0) { f.Wait(); return; }
            EndAction(c);
        });
        Set(4, (c, f) =>
        {
            int resource = f.S16();
            // Loads only when no bundle is held; the operand is consumed either way.
            if (c.Bundle is null) c.Bundle = Host.LoadBundle(resource, f.Argument);
        });
        Set(5, (c, f) =>
        {
            // Byte 35 marks a prepare in flight: wait until the disc is idle, then clear it and go
            // on. Start clears it too, so a new program never inherits it.
            if (c.U8(35) != 0)
            {
                if (Host.DiscBusy()) { f.Wait(); return; }
                c.Set8(35, 0);
                return;
            }
            // Nothing to do when there is no bundle or it is already prepared. Otherwise the
            // prepare starts only once the disc is idle, and the opcode waits in both cases.
            if (c.Bundle is null || Host.BundlePrepared(c)) return;
            if (!Host.DiscBusy())
            {
                Host.PrepareBundle(c);
                c.Set8(35, 1);
            }
            f.Wait();
        });
        Set(6, (c, _) => FreeBundle(c));
        Set(7, (_, _) => Host.StopEffectSounds());
        Set(20, (c, f) =>
        {
            int word = f.U16();
            // The low byte selects the source of the programs; 255 uses the target's own programs.
            // The high byte is the animation, and the argument selects the target.
            int from = Select(c, word & 0xff);
            int animation = word >> 8;
            int slot = Select(c, f.Argument);
            int queued = c.U8(43);
            // Aimed at itself (253), this Gear's queue is switched off so Start runs the program
            // rather than queuing it. The saved queue state is written back afterwards.
            if (f.Argument == 253) c.Set8(43, 0);
            // Slots 13 and up, including the 13 that Select returns when there is no target, are
            // ignored.
            if (slot < 13)
            {
                var target = Host.Gear(slot);
                if (target is not null)
                {
                    var source = (word & 0xff) == 255 ? target : Host.Gear(from);
                    if (source is not null)
                    {
                        try
                        {
                            StartFrom(target, source, animation);
                        }
                        catch (GearProgramException e)
                        {
                            // Rethrown with the caller, animation, operands and host target state
                            // so a failing nested start can be traced.
                            throw new GearProgramException($"14 in {c.Name} (slot {c.Slot}) animation {c.Animation:x} word {word:x4} argument {f.Argument:x}, 800c3e30 {Host.Targets:x}, 800c3d40 {Host.ActingGear:x}: {e.Message}");
                        }
                    }
                }
            }
            c.Set8(43, queued);
            // After restarting itself, the old frame's cursor must not be stored over the new
            // program's, so the pass leaves.
            if (f.Argument == 253) f.Left = true;
        });
        Set(31, (c, f) =>
        {
            // Select runs against the Gear whose program this is, not the current redirect, so
            // chained 31s stay relative to it. After this, handlers act on the target. At the end
            // of the pass Run stores the cursor and program on frame.Controller, which may be the
            // target.
            var original = f.Original ?? c;
            var target = Host.Gear(Select(original, f.Argument) & 0xff);
            if (target is not null) f.Controller = target;
        });
        Set(47, (_, f) => { if (Host.Pending() != 0) f.Wait(); });
        Set(51, (_, f) =>
        {
            int offset = f.S16();
            if (Host.JumpFlag) f.Cursor = f.Start + offset;
        });
        Set(58, (c, f) =>
        {
            if (Host.Pending() == 0) return;
            // Passes even while host work is pending if byte 34 is set, the action has already
            // ended, and the host's next action kind is not 254.
            if (c.U8(34) != 0 && c.U8(53) == 0 && (Host.NextActionKind(2) & 0xff) != 254) return;
            f.Wait();
        });
        Set(59, (c, f) =>
        {
            int offset = f.S16();
            // Jumps when this slot's bit is set in the host's slot mask.
            if ((Host.SlotMask >> c.Slot & 1) != 0) f.Cursor = f.Start + offset;
        });
        Set(62, (c, f) =>
        {
            bool all = true;
            int targets = Host.Targets;
            for (int slot = 0; slot < 13; slot++)
            {
                if ((targets >> slot & 1) == 0) continue;
                // Folds each target's result byte: 0 and 1 to 0, 2, 3 and 5 to 5, anything else to
                // 4.
                int result = (Host.ActionResult(slot) & 0xff) switch
                {
                    0 or 1 => 0,
                    2 or 3 or 5 => 5,
                    _ => 4,
                };
                // Arguments 0..7 must equal every folded result. Argument 8 instead requires bit 1
                // of +4a on every targeted Gear. Any other argument, or an empty target mask,
                // leaves `all` true and takes the jump. For example, argument 5 with results 3 and
                // 2 folds both to 5 and jumps.
                if (result != f.Argument && f.Argument < 8) all = false;
                if (f.Argument == 8)
                {
                    var gear = Host.Gear(slot);
                    if (gear is null || (gear.U16(0x4A) & 2) == 0) all = false;
                }
            }
            int offset = f.S16();
            if (all) f.Cursor = f.Start + offset;
        });
        Set(60, (c, f) =>
        {
            int word = f.U16();
            Host.FadeSound(c, f.Argument, word & 0xff, word >> 8);
        });
        Set(63, (_, _) => Host.HitCue());
        Set(74, (c, f) =>
        {
            var s = c.Skeleton;
            // 251 puts the root on the line from the goal to the root, at distance +8e from the
            // goal. Root (300,0,0), goal at the origin and +8e 100 give length 301 and x =
            // 300*100/301 = 99.
            if (f.Argument == 251)
            {
                int dx = s.S32(0, 0x5C) - c.S16(0x88);
                int dy = s.S32(0, 0x60) - c.S16(0x8A);
                int dz = s.S32(0, 0x64) - c.S16(0x8C);
                int length = Root(dx * dx + dy * dy + dz * dz) + 1;
                int reach = c.S16(0x8E);
                s.Set32(0, 0x5C, c.S16(0x88) + Divide(dx * reach, length));
                s.Set32(0, 0x60, c.S16(0x8A) + Divide(dy * reach, length));
                s.Set32(0, 0x64, c.S16(0x8C) + Divide(dz * reach, length));
                return;
            }
            // Otherwise the root's x and z move to the selected slot's home point and its height
            // is kept.
            var (x, _, z) = Host.Home(Select(c, f.Argument));
            s.Set32(0, 0x5C, x & 0xffff);
            s.Set32(0, 0x64, z & 0xffff);
        });
        Set(79, (c, f) =>
        {
            var s = c.Skeleton;
            GoalDelta(c, out int dx, out int dy, out int dz);
            // Argument 0 is treated as 1, so the divisor cannot be zero.
            int divisor = f.Argument == 0 ? 1 : f.Argument;
            int length = Divide(Root(dx * dx + dy * dy + dz * dz), divisor);
            int scale = c.MotionScale * s.S16(0, 0x50) >> 12;
            // Converts the distance into a root-scale-relative speed, so the root z scale (applied
            // by Integrate) maps it back into world units.
            int speed = Divide(length << 12, scale);
            c.Set16(0x80, PsxMath.Half(speed));
            // The heading to the goal minus the yaw, plus 1024, masked to 12 bits, is below 2048
            // exactly when the goal lies within a quarter turn either side of the facing. In that
            // case the forward speed is negated.
            if ((Atan(-dx, -dz) - s.U16(0, 0x56) + 1024 & 4095) < 2048) c.Set16(0x80, -c.U16(0x80));
        });
        Set(81, (c, f) =>
        {
            c.Set16(0x58, 0);
            var (x, y, z) = Host.Home(Select(c, f.Argument));
            c.Set16(0x88, x);
            c.Set16(0x8A, y);
            c.Set16(0x8C, z);
        });
        Set(82, (c, f) =>
        {
            // Sets the follow selector, bone and bias, and follows at once when the selector is
            // nonzero, so the goal is valid in this pass.
            c.Set16(0x58, f.Argument);
            c.Set16(0x5A, f.U16());
            c.Set16(0x64, f.U16());
            c.Set16(0x66, f.U16());
            c.Set16(0x68, f.U16());
            if (f.Argument != 0) Follow(c);
        });
        Set(83, (c, _) =>
        {
            // Puts the goal's height on the ground under its x and z.
            int height = Host.Ground(c.S16(0x88), 0, c.S16(0x8C), -1).Item2;
            c.Set16(0x8A, height);
        });
        // 84 sets the reach scaled by Reach, 85 adds a scaled amount, 86 adds a raw amount, and 87
        // adds the selected Gear's radius.
        Set(84, (c, f) => c.Set16(0x8E, Reach(c, f.S16())));
        Set(85, (c, f) => c.Set16(0x8E, c.U16(0x8E) + Reach(c, f.S16())));
        Set(86, (c, f) => c.Set16(0x8E, c.U16(0x8E) + f.U16()));
        Set(87, (c, f) => c.Set16(0x8E, c.U16(0x8E) + Radius(Select(c, f.Argument))));
        Set(88, (c, f) =>
        {
            // Like 82, but following the root of the followed Gear with no offset.
            c.Set16(0x58, f.Argument);
            c.Set16(0x5A, 0);
            c.Set16(0x64, 0);
            c.Set16(0x66, 0);
            c.Set16(0x68, 0);
            if (f.Argument != 0) Follow(c);
        });
        Set(89, (c, f) => ArenaGoal(c, 1154 + f.Argument * 12));
        Set(90, (c, f) => ArenaGoal(c, 1148 + f.Argument * 12));
        Set(91, (c, f) =>
        {
            int queued = c.U8(43);
            // Argument 1 switches queueing on, unless requests are already queued; those are kept.
            // Argument 0 switches it off and drops the queued requests. Argument 2 replays them
            // oldest first, as opcode 61 does.
            if (f.Argument == 1 && queued >= 2) return;
            c.Set8(43, f.Argument);
            if (f.Argument != 2) return;
            c.Set8(43, 0);
            if (queued < 2) return;
            for (int i = 1; i < queued; i++)
            {
                int slot = c.U8(43 + i);
                int animation = c.U8(47 + i);
                // A queued source slot that has since lost its Gear stops the program with an
                // error, whereas opcode 61 skips it.
                StartFrom(c, Host.Gear(slot) ?? throw new GearProgramException(
                    $"Gear 5b at 0x{f.Start:x}: queued request from slot {slot}, which has no Gear."), animation);
            }
            // The replay replaced this Gear's program, so the old frame is not written back.
            f.Left = true;
        });
        Set(93, (c, f) =>
        {
            int record = f.S16();
            c.Skeleton.Set16(record, 0x52, f.Argument);
        });
        // +1c is the scale that opcode 37 divides by when it derives attachment offsets.
        Set(94, (c, f) => c.Set16(0x1C, f.U16()));
        // +4a is a flag word: bit 4 stops Attach copying the owner's visibility, and bit 1 is what
        // opcode 62 argument 8 tests.
        Set(95, (c, f) => c.Set16(0x4A, f.U16()));
        Set(96, (c, _) =>
        {
            // The station's entry is 8 bytes: two x, z corners. The goal is their midpoint at
            // height 0; + binds before >>, so x words 100 and 300 give 200.
            int at = 256 + Host.Station(c.Slot) * 8;
            c.Set16(0x8A, 0);
            c.Set16(0x88, Host.ArenaWord(at) + Host.ArenaWord(at + 4) >> 1);
            c.Set16(0x8C, Host.ArenaWord(at + 2) + Host.ArenaWord(at + 6) >> 1);
        });
        Set(97, (c, f) =>
        {
            int offset = f.S16();
            if ((Host.StationFlag(c.Slot) & 0xff) != 0) f.Cursor = f.Start + offset;
        });
        Set(108, (_, f) => { if (Host.DiscBusy()) f.Wait(); });
        Set(109, (c, f) => c.Set8(56, f.Argument & 1));
        Set(110, (c, f) =>
        {
            int slot = Select(c, f.Argument);
            int word = f.U16();
            var gear = Host.Gear(slot);
            // Waits while the selected Gear's byte 56 still equals the operand's low bit.
            if (gear is not null && gear.U8(56) == (word & 1)) f.Wait();
        });
        // Snapshots the host target mask into +3a, or -1 when the argument is 0.
        Set(111, (c, f) => c.Set16(0x3A, f.Argument != 0 ? Host.Targets : -1));
        Set(112, (c, f) =>
        {
            int offset = f.S16();
            // When the targets are unchanged since the snapshot, it jumps and ends the pass. With
            // Running false and no wait, the jump target is stored and runs on the next frame.
            if (c.S16(0x3A) == Host.Targets)
            {
                f.Cursor = f.Start + offset;
                f.Running = false;
            }
        });
        Set(113, (_, f) =>
        {
            int resource = f.U16();
            if (f.Argument == 0) Host.AbilityResource = resource;
        });
        Set(114, (_, f) =>
        {
            // Ends the pass where it stands once the ability is cast; until then it holds.
            if (Host.AbilityCast) { f.Running = false; return; }
            f.Wait();
        });
        Set(115, (_, f) =>
        {
            // Ends the pass after this instruction and asks the host to cast the resource that
            // opcode 113 stored.
            f.Running = false;
            Host.RequestAbility(Host.AbilityResource);
        });
        Set(116, (_, f) =>
        {
            Host.ProgramEnded();
            // The host has ended the program, so nothing is written back.
            f.Left = true;
        });
    }

    private void RegisterCamera()
    {
        Set(15, (_, _) => Host.Camera.EndTracks(TrackPool));
        Set(101, CameraPoint);
        Set(102, CameraPoint);
        Set(103, (c, f) =>
        {
            // Starts a camera parameter track. Tracks 0..2 are 12-bit angles, and tracks 3..6
            // linear values scaled by arena word 836 (4096 as 1.0). Higher tracks stop the
            // program.
            var camera = Host.Camera;
            int subject = f.U16();
            int track = subject >> 8, group = subject & 0xff;
            int auxiliary = f.U16();
            int axis = auxiliary >> 8, mode = auxiliary & 0xff;
            int from = f.U16();
            int to = f.U16();
            // Unless argument bit 5 is set, tracks 0 and 1 are relative to the root's yaw.
            int heading = (f.Argument & 32) == 0 ? c.Skeleton.U16(0, 0x56) : 0;
            int live, start, end;
            if (track < 3)
                live = camera.TrackValues[track] & 4095;
            else if (track < 7)
            {
                live = (ushort)camera.TrackValues[track];
                int scale = (short)Host.ArenaWord(836);
                from = (short)from * scale >> 12;
                to = (short)to * scale >> 12;
            }
            else
                throw new GearProgramException($"Gear {c.Name} 67 at 0x{f.Start:x}: camera parameter track {track} (800ad990 reads an unset value for tracks past 6).");
            // Mode bit 5 starts from the live value plus the first operand. Otherwise angle tracks
            // start from the (heading-adjusted) operand wrapped to 12 bits, and linear tracks
            // start from it directly.
            if ((mode & 32) != 0) start = live + from;
            else if (track < 2) start = from + heading & 4095;
            else if (track < 3) start = from & 4095;
            else start = from;
            // Mode bit 6 makes the end relative, to the live value or the start.
            if ((mode & 64) != 0)
                end = ((mode & 32) != 0 ? live : start & 0xffff) + (to & 0xffff);
            else if (track < 3)
            {
                // Without bit 6, an angle track ends at its origin plus the shorter signed arc.
                // From 4000 to 100 the arc is 196, so it goes up across zero. An arc of 2048 or
                // more gets its top bits set, which as a 16-bit value is arc - 4096 (3000 becomes
                // -1096).
                int origin = track < 2 ? from + heading & 4095 : from & 4095;
                int arc = to - from & 4095;
                end = (arc >= 2048 ? arc | 0xf000 : arc) + origin;
            }
            else
                end = (short)to;
            // The duration is the argument's low five bits plus 2.
            camera.SetTrack(TrackPool, track, (f.Argument & 31) + 2, group, start, 0, 0, end, 0, 0, axis);
        });
        Set(104, (_, _) =>
        {
            var camera = Host.Camera;
            int dx = camera.Target.X - camera.Eye.X;
            int dz = camera.Target.Z - camera.Eye.Z;
            // The tracks start with the camera heading taken from the eye-to-target direction.
            camera.StartTracks(TrackPool, Atan(dx, dz));
        });
        Set(105, (_, f) =>
        {
            var camera = Host.Camera;
            // TrackWait 255 means no wait is in progress. The first pass records the argument and
            // waits, later passes wait while bit 0 of TrackState is set, and then it resets to
            // 255.
            if (camera.TrackWait == 255)
            {
                camera.TrackWait = f.Argument;
                f.Wait();
                return;
            }
            if ((camera.TrackState & 1) != 0) { f.Wait(); return; }
            camera.TrackWait = 255;
        });
        Set(106, (_, _) => Host.Camera.TrackCut = 1);
    }

    private void RegisterClones()
    {
        Set(21, (c, f) =>
        {
            int record = f.S16();
            // The clone gets a slot from the host before the record is checked. It then takes over
            // the subtree at the record: the original hides those records and the clone shows
            // them.
            var clone = Clone(c);
            clone.Slot = Host.AddGear(clone);
            if ((uint)record >= (uint)c.Skeleton.Count)
                throw new GearProgramException($"Gear {c.Name} 15 at 0x{f.Start:x}: skeleton record {record} of {c.Skeleton.Count}.");
            MoveSubtree(c.Skeleton, clone.Skeleton, record);
            // Argument 255 leaves the clone idle; its cursor is -1 from Clone, so Run skips it.
            if (f.Argument != 255) Start(clone, f.Argument, Host.Targets, clone);
        });
        Set(22, (c, f) =>
        {
            // Merges back into the owner: records visible in this clone are hidden here and shown
            // on the owner. Byte 33 is the owner slot Clone stored.
            var owner = Host.Gear(c.U8(33)) ?? throw new GearProgramException(
                $"Gear {c.Name} 16 at 0x{f.Start:x}: its owner slot {c.U8(33)} has no controller.");
            for (int count = c.Skeleton.Count, r = 1; r < count; r++)
            {
                if (c.Skeleton.U8(r, 7) != 0)
                {
                    c.Skeleton.Set8(r, 7, 0);
                    owner.Skeleton.Set8(r, 7, 1);
                }
            }
            // The clone is released before the owner starts. The pass leaves because this
            // controller has been removed.
            Release(c.Slot);
            if (f.Argument != 255) Start(owner, f.Argument, Host.Targets, owner);
            f.Left = true;
        });
        Set(23, (c, f) =>
        {
            Release(c.Slot);
            f.Left = true;
        });
    }

    private void RegisterScreen()
    {
        Set(26, (c, f) =>
        {
            int x0 = f.U16(), y0 = f.U16(), x1 = f.U16(), y1 = f.U16();
            // Width is the operand plus 1, rounded down to even: operand 4 gives 5, then 4;
            // operand 5 gives 6. The & 0xfffe result is cast back to a 16-bit value for the host.
            int width = f.S16() + 1;
            int height = f.U16();
            width = width + (width < 0 ? 1 : 0) & 0xfffe;
            // Argument bit 0 makes both corners relative to +90/+92. A negative +90 (a clone sets
            // -1) skips the move entirely.
            if ((f.Argument & 1) != 0)
            {
                if (c.S16(0x90) < 0) return;
                x0 += c.U16(0x90);
                y0 += c.U16(0x92);
                x1 += c.U16(0x90);
                y1 += c.U16(0x92);
            }
            Host.MoveImage((short)x0, (short)y0, (short)width, (short)height, (short)x1, (short)y1);
        });
        Set(27, (c, f) =>
        {
            if (!Host.HasScreenSlots) return;
            // A slot past the count in byte 270 skips the whole 30-byte operand block: two words,
            // eight words and five tail words.
            if (f.Argument >= c.U8(270))
            {
                f.Cursor += 30;
                return;
            }
            int first = f.U16();
            int source = first & 0xff;
            // The high byte is read as signed; its bit 7 makes the coordinates relative to
            // +94/+96.
            int mode = (sbyte)(first >> 8);
            int second = f.U16();
            int style = second & 0xff, curve = second >> 8;
            var words = new int[8];
            for (int k = 0; k < 8; k++) words[k] = f.U16();
            if ((mode & 128) != 0)
            {
                if (c.S16(0x90) < 0)
                {
                    // Twenty operand bytes have been read, so skipping the 10 tail bytes puts the
                    // cursor past the block.
                    f.Cursor += 10;
                    return;
                }
                words[6] += c.U16(0x94);
                words[7] += c.U16(0x96);
                // Style low nibble 1 also offsets words 0 and 1, and high nibble 1 words 3 and 4;
                // words 6 and 7 are always offset.
                if ((style & 15) == 1)
                {
                    words[0] += c.U16(0x94);
                    words[1] += c.U16(0x96);
                }
                if (style >> 4 == 1)
                {
                    words[3] += c.U16(0x94);
                    words[4] += c.U16(0x96);
                }
            }
            var tail = new int[5];
            for (int k = 0; k < 5; k++) tail[k] = f.S16();
            var arguments = new List<int>
            {
                (short)words[0], (short)words[1], (short)words[2], (short)words[3],
                (short)words[4], (short)words[5], (short)words[6], (short)words[7],
            };
            arguments.AddRange(tail);
            StartScreen(c, f.Argument, source, mode, style, curve, arguments.ToArray());
        });
        Set(28, (c, f) =>
        {
            // Indices past the slot count are ignored.
            if (Host.HasScreenSlots && f.Argument < c.U8(270)) c.ScreenSlots[f.Argument].Active = false;
        });
    }

    private void RegisterAttach()
    {
        Set(37, (c, f) =>
        {
            // High byte: bone of this Gear. Low byte: selector for the attached Gears. The cast to
            // short means bit 15 sign-extends, but only slots 0..12 are visited.
            int word = f.U16();
            int bone = word >> 8;
            int mask = (short)(1 << (Select(c, word & 0xff) & 31));
            int x = f.U16(), y = f.U16(), z = f.U16();
            for (int slot = 0; slot < 13; slot++)
            {
                if ((mask >> slot & 1) == 0) continue;
                var gear = Host.Gear(slot);
                if (gear is null) continue;
                gear.Set16(0x5E, bone);
                gear.Set8(0x5C, c.Slot);
                gear.Set8(0x5D, f.Argument & 2);
                // Byte 54 stops FollowGround from pulling attached Gears down to the ground; +5d
                // receives argument bit 1.
                gear.Set8(54, 1);
                // Argument bit 0 clear takes the offset from the operands; set, it derives the
                // offset from where the Gear now stands relative to the bone.
                if ((f.Argument & 1) == 0)
                {
                    gear.Set16(0x6A, x);
                    gear.Set16(0x6C, y);
                    gear.Set16(0x6E, z);
                }
                else
                {
                    var s = c.Skeleton;
                    if (bone >= s.Count)
                        throw new GearProgramException($"Gear 25 at 0x{f.Start:x}: bone {bone} of a {s.Count}-record skeleton.");
                    // The bone's world rotation columns are its axes in world space.
                    var m = s.Matrix(bone, 0x2C);
                    var column0 = new BattlingVector(m.M00, m.M10, m.M20);
                    var column1 = new BattlingVector(m.M01, m.M11, m.M21);
                    var column2 = new BattlingVector(m.M02, m.M12, m.M22);
                    var own = gear.Skeleton;
                    // The offset is the Gear's root position minus the bone's world translation
                    // (+40..+48).
                    var offset = new BattlingVector(own.S32(0, 0x5C) - s.S32(bone, 0x40),
                        own.S32(0, 0x60) - s.S32(bone, 0x44), own.S32(0, 0x64) - s.S32(bone, 0x48));
                    int scale = c.S16(0x1C);
                    // Each component is the projection onto the normal of the other two axes; for
                    // orthogonal columns that is the remaining axis. The result is in units of
                    // +1c.
                    gear.Set16(0x6A, Along(offset, column1, column2, scale));
                    gear.Set16(0x6C, Along(offset, column2, column0, scale));
                    gear.Set16(0x6E, Along(offset, column0, column1, scale));
                }
            }
        });
    }
    #endregion

    #region Running programs
    public void Start(GearController controller, int animation, int target = 0, GearController? source = null)
    {
        source ??= controller;
        // While queueing is on (byte 43 nonzero), requests are stored instead of started. Byte 43
        // = 1 means queueing on with no entries, and the first request makes it 2 and fills bytes
        // 44 and 48. At most four entries fit: once the count is 5, each new request overwrites
        // the last entry.
        if (controller.U8(43) != 0)
        {
            int queued = controller.U8(43);
            if (queued < 5) controller.Set8(43, ++queued);
            controller.Set8(42 + queued, source.Slot);
            controller.Set8(46 + queued, animation);
            return;
        }
        // An animation with no program stops with an error naming whose programs were searched.
        var program = source.Programs(animation) ?? throw new GearProgramException(
            $"Gear {controller.Name}: animation {animation} of {(ReferenceEquals(source, controller) ? "its" : source.Name + "'s")} programs has no program.");
        controller.Program = program;
        controller.Cursor = 0;
        controller.Animation = animation;
        // Resets the frame and loop counters, all three resume offsets and the prepare flag, so
        // nothing from the previous program carries over.
        controller.Set16(0x42, 0);
        controller.Set16(0x40, 0);
        controller.TimerResume = controller.LandingResume = controller.ConditionResume = -1;
        controller.Set8(35, 0);
        // +10a is the target mask Follow scans when its selector is 255.
        controller.Set16(0x10A, target);
        // The new program runs at once with flags -1, so timing opcodes hold until a real frame;
        // Run also integrates motion once.
        Run(controller, -1, 1, 0);
    }

    public void Run(GearController controller, int flags, int step, int extra)
    {
        // A zero step or a released controller (cursor -1) does nothing, not even integration.
        if (step == 0 || controller.Cursor < 0) return;
        var skeleton = controller.Skeleton;
        // `extra` lets a caller integrate more than one step of motion in a single pass.
        for (int i = 0; i < extra + 1; i++) Integrate(controller, skeleton);
        var frame = new GearRunFrame
        {
            Flags = flags, Step = step, Running = true, Program = controller.Program, Cursor = controller.Cursor,
        };
        bool resumed = false;
        // At most one resume jumps per pass, tried in this order: condition, landing, timer. The
        // timer counts only when neither earlier resume fired.
        if (controller.ConditionResume >= 0 && controller.S16(0x48) >= Condition(controller))
        {
            frame.Cursor = controller.ConditionResume;
            controller.ConditionResume = -1;
            resumed = true;
        }
        if (!resumed && controller.LandingResume >= 0)
        {
            int ground = Host.LandingGround(controller, (short)skeleton.S32(0, 0x5C), (short)skeleton.S32(0, 0x64));
            // When the landing ground value is below the root's y, the root is put on the ground
            // before the jump.
            if ((short)ground < skeleton.S32(0, 0x60))
            {
                skeleton.Set32(0, 0x60, (short)ground);
                frame.Cursor = controller.LandingResume;
                controller.LandingResume = -1;
                resumed = true;
            }
        }
        if (!resumed && controller.TimerResume >= 0)
        {
            controller.Set16(0x44, controller.U16(0x44) + step);
            if (controller.U16(0x44) >= controller.U16(0x46))
            {
                frame.Cursor = controller.TimerResume;
                controller.TimerResume = -1;
            }
        }
        // Follow runs before the program so handlers see the goal for this frame.
        if (controller.S16(0x58) != 0) Adjust(controller);
        frame.Original = frame.Controller = controller;
        while (frame.Running)
        {
            // Start lets handlers compute relative jumps and lets Wait return to this instruction.
            frame.Start = frame.Cursor;
            // Every instruction is bounds-checked for its two header bytes; handlers check their
            // own operands.
            if (frame.Cursor < 0 || frame.Cursor + 2 > frame.Program.Length)
                throw new GearProgramException($"Gear {controller.Name} animation {controller.Animation}: the cursor 0x{frame.Cursor:x} left the {frame.Program.Length}-byte program.");
            frame.Opcode = frame.Program[frame.Cursor];
            frame.Argument = frame.Program[frame.Cursor + 1];
            frame.Cursor += 2;
            if (TraceGear)
                Console.WriteLine($"GTRACE {frame.Controller.Name} a{frame.Controller.Animation} {frame.Start:x4}: {Convert.ToHexString(frame.Program, frame.Start, Math.Min(8, frame.Program.Length - frame.Start))} f{frame.Flags:x} s{frame.Step}");
            Step(frame.Controller, frame);
            // Left means a handler replaced or released the controller, so the frame's cursor and
            // program must not be written back.
            if (frame.Left) return;
        }
        // The cursor and program go to frame.Controller, which is the redirect target if opcode 31
        // ran.
        frame.Controller.Cursor = frame.Cursor;
        frame.Controller.Program = frame.Program;
        if (frame.ActionEnded) ActionEnded(frame.Controller);
    }

    public void Step(GearController controller, GearRunFrame frame)
    {
        // Opcodes past the table hold instead of failing.
        if (frame.Opcode >= 118)
        {
            frame.Wait();
            return;
        }
        var handler = _handlers[frame.Opcode];
        if (handler is null) throw Unimplemented(controller, frame);
        Executed++;
        handler(controller, frame);
    }

    private static GearProgramException Unimplemented(GearController controller, GearRunFrame frame)
    {
        var info = GearProgramOpcodes.Info(frame.Opcode);
        // The dump covers the operand bytes the opcode table lists, clamped to the end of the
        // program.
        int end = Math.Min(frame.Program.Length, frame.Start + Math.Max(2, info.Length));
        string operands = Convert.ToHexString(frame.Program, frame.Start + 2, Math.Max(0, end - frame.Start - 2)).ToLowerInvariant();
        return new GearProgramException($"Gear action interpreter: opcode {frame.Opcode:x2} (handler {info.Handler:x8}) not implemented; argument {frame.Argument:x2}, operands {(operands.Length == 0 ? "none" : operands)}; Gear {controller.Name} animation {controller.Animation} at program offset 0x{frame.Start:x}.");
    }

    /// <summary>One step of the controller's own motion: the angular and linear speeds grow by
    /// their accelerations, the root turns by the angular speed and moves through its matrix.</summary>
    private static void Integrate(GearController c, GearSkeleton s)
    {
        for (int k = 0; k < 3; k++)
        {
            // Accelerations are added before use, so a speed of 16 with acceleration 2 moves by 18
            // this step.
            c.Set16(0x70 + k * 2, c.U16(0x70 + k * 2) + c.U16(0x76 + k * 2));
            c.Set16(0x7C + k * 2, c.U16(0x7C + k * 2) + c.U16(0x82 + k * 2));
        }
        for (int k = 0; k < 3; k++)
            s.Set16(0, 0x54 + k * 2, s.U16(0, 0x54 + k * 2) + (c.S16(0x70 + k * 2) >> 3));
        // Linear speeds are scaled by the root's scale words, rotated by the root's world rotation
        // from the last matrix build, then multiplied by MotionScale (4096 as 1.0).
        int x = (short)(c.S16(0x7C) * s.S16(0, 0x4C) >> 12);
        int y = (short)(c.S16(0x7E) * s.S16(0, 0x4E) >> 12);
        int z = (short)(c.S16(0x80) * s.S16(0, 0x50) >> 12);
        var moved = BattlingMath.ApplyShort(s.Matrix(0, 0x2C), x, y, z, false);
        int scale = c.MotionScale;
        s.Set32(0, 0x5C, s.S32(0, 0x5C) + (scale * moved.X >> 12));
        s.Set32(0, 0x60, s.S32(0, 0x60) + (scale * moved.Y >> 12));
        s.Set32(0, 0x64, s.S32(0, 0x64) + (scale * moved.Z >> 12));
    }

    private int Condition(GearController controller)
        => (ConditionValue ?? throw new GearProgramException(
            "Gear " + controller.Name + ": the +4c condition (800aeef8) is not modelled."))(controller);

    private void Adjust(GearController controller)
        => (FrameAdjust ?? throw new GearProgramException(
            $"Gear {controller.Name}: +58 is {controller.S16(0x58)}; its per-frame routine 800aef68 is not modelled."))(controller);

    private void ActionEnded(GearController controller)
        => (ActionEnd ?? throw new GearProgramException(
            "Gear " + controller.Name + ": the action end (800b9258) has no receiver."))(controller);
    #endregion

    #region Clone group (15-16)
    /// <summary>Copy a Gear: its controller record, skeleton records and parents; the scale
    /// tracks, programs, bundle and emitters are shared.</summary>
    private static GearController Clone(GearController c)
    {
        var from = c.Skeleton;
        // The rig is shared, while the record and parent arrays are copied.
        var skeleton = new GearSkeleton(from.Count) { Rig = from.Rig };
        Array.Copy(from.Records, skeleton.Records, from.Records.Length);
        Array.Copy(from.Parents, skeleton.Parents, from.Parents.Length);
        for (int i = 0; i < from.Count; i++)
        {
            // Every record starts hidden in the clone, and MoveSubtree shows the ones it takes.
            // The scale track objects are placed in both skeletons.
            skeleton.Set8(i, 7, 0);
            skeleton.Tracks[i, 2] = from.Tracks[i, 2];
        }
        var d = new GearController
        {
            Skeleton = skeleton, Name = c.Name + " clone", Programs = c.Programs,
            Program = c.Program, Cursor = -1, Bundle = c.Bundle,
            ConditionResume = c.ConditionResume, TimerResume = c.TimerResume,
            LandingResume = c.LandingResume, CallReturn = c.CallReturn,
            TimelineData = c.TimelineData, TimelineStart = c.TimelineStart,
            Animation = c.Animation, Emitters = c.Emitters,
        };
        // Copies the whole 272-byte controller record, then resets the fields below.
        Array.Copy(c.Record, d.Record, 272);
        // The timeline is stopped, the frame counter and follow cleared, and the owner link
        // cleared. +90 = -1 makes relative screen commands skip. Byte 0x21 becomes the source's
        // slot, which Select 252 and opcode 22 read as the owner. Bytes 0x10d and 0x10e (the
        // screen slot count) are zeroed, so screen opcodes do nothing for the clone.
        d.Set16(0x3c, 65535);
        d.Set16(0x98, -1);
        d.Set16(0x40, 0);
        d.Set16(0x58, 0);
        d.Set8(0x5c, 255);
        d.Set16(0x90, -1);
        d.Set8(0x62, 0);
        d.Set8(0x39, 107);
        d.Set8(0x21, c.Slot);
        d.Set8(0x10D, 0);
        d.Set8(0x10E, 0);
        return d;
    }

    /// <summary>Hand a record and its descendants over: hidden in the source, shown in the
    /// destination, the source's tracks on them freed.</summary>
    private void MoveSubtree(GearSkeleton from, GearSkeleton to, int record)
    {
        // Recurses over Parents, so every descendant of the record changes hands. Rotation,
        // translation and scale tracks on the source are freed for each.
        from.Set8(record, 7, 0); to.Set8(record, 7, 1);
        for (int channel = 0; channel < 3; channel++)
        {
            var track = from.Tracks[record, channel];
            if (track is not null) { TrackPool.Free(track); from.Tracks[record, channel] = null; }
        }
        for (int child = 1; child < from.Count; child++)
            if (from.Parents[child] == record) MoveSubtree(from, to, child);
    }

    /// <summary>Free a slot's tracks and, outside slots 19..30, its bundle, then remove it; slots
    /// below 3 also release their clone pair.</summary>
    public void Release(int slot)
    {
        var c = Host.Gear(slot);
        if (c is not null)
        {
            var skeleton = c.Skeleton;
            // Tracks go back to the pool before the slot is removed, so none are lost with the
            // controller.
            for (int r = 0; r < skeleton.Count; r++)
                for (int ch = 0; ch < 3; ch++)
                {
                    var track = skeleton.Tracks[r, ch];
                    if (track is not null) { TrackPool.Free(track); skeleton.Tracks[r, ch] = null; }
                }
            // Slots 19..30 keep their bundle.
            if (slot is not (>=19 and <31))
            {
                FreeBundle(c);
            }
            // Cursor -1 makes any later Run on this controller return immediately.
            c.Cursor = -1;
            Host.RemoveGear(slot);
        }
        // Slots 0..2 always release their pair at 13..18, even when the slot itself was empty.
        // Those slots are 3 or more, so the recursion stops there.
        if (slot < 3) { Release(slot * 2 + 13); Release(slot * 2 + 14); }
    }
    #endregion

    #region Distances
    private static void GoalDelta(GearController c, out int dx, out int dy, out int dz)
    {
        var skeleton = c.Skeleton;
        dx = c.S16(0x88) - skeleton.S32(0, 0x5C);
        dy = c.S16(0x8A) - skeleton.S32(0, 0x60);
        dz = c.S16(0x8C) - skeleton.S32(0, 0x64);
    }

    /// <summary>The straight-line distance from the root to the goal.</summary>
    public static int Distance(GearController c)
    {
        GoalDelta(c, out int dx, out int dy, out int dz);
        // The square root of the summed squares.
        return Root(dx * dx + dy * dy + dz * dz);
    }
    private static int Root(int square) => BattlingMath.SquareRoot0(square);
    private static int PointDistance(GearController c, GearRunFrame f)
    {
        var skeleton = c.Skeleton;
        // Reads three operands as the point, so 44 and 45 consume them on every pass.
        int dx = f.S16() - skeleton.S32(0, 0x5C);
        int dy = f.S16() - skeleton.S32(0, 0x60);
        int dz = f.S16() - skeleton.S32(0, 0x64);
        return Root(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Division with the kernel's checks: zero divisors throw, and INT_MIN / -1 gives INT_MIN.</summary>
    public static int Divide(int value, int divisor)
    {
        if (divisor == 0)
            throw new GearProgramException("Gear interpreter division by zero (break 7).");
        // C# would throw on int.MinValue / -1, so that case returns int.MinValue instead.
        return divisor == -1 && value == int.MinValue ? value : value / divisor;
    }
    #endregion

    #region Turn tracks
    /// <summary>Turn a record to the angles: fewer than two ticks snap, otherwise a track steps
    /// along the shorter arc.</summary>
    public void Turn(GearSkeleton s, int record, int ticks, short x, short y, short z)
    {
        // 84 is +54, the start of the record's three angle words.
        int channel = 84;
        // Zero or one tick snaps at once and marks only the rotation dirty.
        if (ticks < 2)
        {
            s.Set16(record, channel, x);
            s.Set16(record, channel + 2, y);
            s.Set16(record, channel + 4, z);
            s.Set8(record, 5, 1);
            return;
        }
        // Already at the target: no track is started and any running one is left as is.
        if (s.S16(record, channel) == x && s.S16(record, channel + 2) == y
            && s.S16(record, channel + 4) == z) return;
        var t = s.Track(record, 0) ?? TrackPool.Allocate();
        if (t is null) return;
        s.Tracks[record, 0] = t;
        // A mode 3 (linear) track in group 254 with no repeat, which ReleaseAll can free.
        t.Set8(0, 1);
        t.Set8(1, 0);
        t.Set8(2, 3);
        t.Set8(3, 254);
        var tg = new[] { x, y, z };
        for (int k = 0; k < 3; k++)
        {
            int live = s.S16(record, channel + k * 2);
            t.Set16(4 + k * 2, live);
            // Each axis moves along the shorter arc in 12 bits. Live 4000 to 100 gives +196; live
            // 100 to 4000 gives -196.
            int delta = tg[k] - live & 4095;
            if (delta >= 2048) delta -= 4096;
            t.Set16(10 + k * 2, delta);
        }
        t.Set16(16, 0);
        t.Set16(18, ticks);
    }
    #endregion

    #region Screens
    /// <summary>Start a screen slot unless it is already running.</summary>
    private static void StartScreen(GearController c, int index, int source, int mode, int flags, int curve, int[] arguments)
    {
        var slot = c.ScreenSlots[index];
        if (slot.Active) return;
        slot.Active = true;
        // An out-of-range source or 255 becomes -1.
        slot.Source = source != 255 && source < c.U8(270) ? source : -1;
        slot.Mode = mode & 0x7f;
        slot.Coloured = (mode & 0x7f) >= 4;
        // Bits 0x700 are always added to the style.
        slot.Flags = flags | 0x700;
        slot.Curve = curve;
        slot.Arguments = arguments;
    }
    #endregion

    #region Timeline events that drive their own instances: arm an emitter (3/4) or raise a screen (9)
    private int TimelineEmitter(GearController c, int type, byte[] d, int at)
    {
        // The emitter at the index is stopped first; indices past the array go to the host.
        int index = d[at + 3];
        if (index >= c.Emitters.Length) Host.StopEmitterPast(c, index);
        else c.Emitters[index].Stop();
        // A disabled record only stops the emitter and is 6 bytes long; an enabled one restarts it
        // as kind 0 (type 3) or 1 (type 4) and is 28 bytes.
        if (d[at + 4] == 0) return 6;
        Host.StartEmitter(c, index, type - 3, d, at);
        return 28;
    }

    private static int TimelineScreen(GearController c, byte[] d, int at)
    {
        int U(int o) => d[at + o] | d[at + o + 1] << 8;
        int slot = d[at + 3];
        // A disabled record frees the slot; only here is a bad index an error.
        if (d[at + 4] == 0)
        {
            if (slot >= c.ScreenSlots.Length)
                throw new GearProgramException($"Gear {c.Name}: timeline screen slot {slot} at 0x{at:x} released past its {c.ScreenSlots.Length} (+10e); 800a429c would read outside +118.");
            c.ScreenSlots[slot].Active = false;
            return 6;
        }
        // A slot past the count is skipped but still consumes the full 28 bytes.
        if (slot >= c.U8(270)) return 28;
        int mask = d[at + 6];
        int style = d[at + 18];
        int x0 = U(8), y0 = U(10), x1 = U(12), y1 = U(14), depth = U(16);
        if ((mask & 128) != 0)
        {
            // Returns size 0, which leaves the timeline cursor on this record while the record
            // count still advances.
            if (c.S16(0x90) < 0) return 0;
            x0 += c.U16(0x94);
            y0 += c.U16(0x96);
            if (style >> 4 == 1)
            {
                x1 += c.U16(0x94);
                y1 += c.U16(0x96);
            }
        }
        // The argument layout matches opcode 27's: eight words with the first point repeated at 6
        // and 7, then five tail values.
        var words = new[] { (int)(short)x0, (int)(short)y0, 0, (int)(short)x1, (int)(short)y1,
            (int)(short)depth, (int)(short)x0, (int)(short)y0,
            d[at + 19], d[at + 20], (short)U(22), (short)U(24), (short)U(26) };
        StartScreen(c, slot, d[at + 5], mask, style, d[at + 7], words);
        return 28;
    }
    #endregion

    #region Timeline
    /// <summary>The byte length of a timeline record by its type; the variable ones depend on
    /// their enable byte (+4).</summary>
    private static int TimelineSize(int type, int enabled) => type switch
    {
        1 => 20,
        2 => enabled != 0 ? 18 : 6,
        3 or 4 => enabled != 0 ? 28 : 6,
        5 => 8,
        6 => 4,
        7 => 6,
        8 => 10,
        9 => enabled != 0 ? 28 : 6,
        _ => 0,
    };

    /// <summary>Run the timeline records due at the current frame (+98), then advance the frame
    /// and rewind when it reaches the loop length (+9a).</summary>
    public void Timeline(GearController c)
    {
        if (c.S16(0x98) < 0) return;
        var buffer = c.TimelineData ?? c.Program;
        // Runs every record whose frame equals the current frame, up to the count in +9e. It stops
        // at the first record with another frame, so records must appear in frame order.
        while (c.S16(0x9c) < c.S16(0x9e))
        {
            int at = c.CallReturn;
            if (at < 0 || at + 3 > buffer.Length)
                throw new GearProgramException($"Gear {c.Name}: the timeline cursor (+a0) 0x{at:x} is outside its {buffer.Length}-byte buffer.");
            if (c.S16(0x98) != (short)(buffer[at] | buffer[at + 1] << 8)) break;
            int type = buffer[at + 2];
            // The enable byte is read only if present, because short records may end before it.
            int size = TimelineSize(type, at + 4 < buffer.Length ? buffer[at + 4] : 0);
            if (at + size > buffer.Length)
                throw new GearProgramException($"Gear {c.Name}: timeline record type {type} at 0x{at:x} runs past its buffer.");
            switch (type)
            {
                case 3 or 4:
                    // These handlers return the real size, which can differ from the table (0 for
                    // a deferred screen).
                    size = TimelineEmitter(c, type, buffer, at);
                    break;
                case 9:
                    size = TimelineScreen(c, buffer, at);
                    break;
                case 6: Host.HitCue(); break;
                case 7: c.Skeleton.Set8(buffer[at + 4], 7, buffer[at + 5] & 1); break;
                case 1 or 2 or 5 or 8:
                    Host.TimelineEvent(c, type, buffer, at);
                    break;
            }
            c.CallReturn = at + size;
            c.Set16(0x9c, c.U16(0x9c) + 1);
        }
        // The frame advances even on frames with no records. With a loop length of 30, after frame
        // 29 the frame and record count reset and the cursor returns to TimelineStart.
        c.Set16(0x98, c.U16(0x98) + 1);
        if (c.S16(0x9a) >= 0 && c.S16(0x98) >= c.S16(0x9a))
        {
            c.Set16(0x98, 0);
            c.Set16(0x9c, 0);
            c.CallReturn = c.TimelineStart;
        }
    }
    #endregion

    #region Pose reads
    private static int PoseU16(byte[] pose, int at)
    {
        // Every pose read is bounds-checked and little-endian.
        if (at < 0 || at + 2 > pose.Length) throw new GearProgramException($"Gear pose read at 0x{at:x} is outside its {pose.Length} bytes.");
        return pose[at] | pose[at + 1] << 8;
    }
    private static int PoseS16(byte[] pose, int at) => (short)PoseU16(pose, at);
    #endregion

    #region Rig poses
    /// <summary>A rig's pose record from its first animation block.</summary>
    public static byte[] RigPose(GearController controller, int pose)
    {
        var rig = controller.Skeleton.Rig ?? throw new GearProgramException(
            $"Gear {controller.Name}: pose {pose} with no rig poses.");
        // Poses come from the first animation block; a block shorter than 4 bytes is treated as
        // having none.
        var block = rig.Animation[0].Length >= 4
            ? ResourceContainer.At(rig.Animation[0], pose, true) : null;
        if (block is null || block.Length == 0) throw new GearProgramException(
            $"Gear {controller.Name}: rig {rig.Resource} has no pose {pose} ({rig.Poses.Length} poses).");
        return block;
    }
    #endregion

    #region Frame
    public int Frame(GearController c, int ticks, int extra)
    {
        int flags = 0;
        // A hidden Gear (+52 zero) skips ground, matrices, tracks and timeline; its program still
        // runs, with flags 0.
        if (c.U8(52) != 0)
        {
            FollowGround(c);
            // Matrices are rebuilt from the current values before tracks advance, so they show the
            // state from the end of the previous frame.
            BuildMatrices(c.Skeleton, c.MotionScale, c.U8(55) != 0);
            for (int i = 0; i < ticks; i++)
            {
                // Flags from all ticks are ORed, so a loop or end in any tick reaches the program.
                flags |= UpdateTracks(c.Skeleton, c.Group, c.MotionScale);
                Timeline(c);
            }
        }
        Run(c, flags, ticks, extra);
        return flags;
    }

    /// <summary>Store the ground height under the root (+60) and, unless +36 is set, put the root on it.</summary>
    private void FollowGround(GearController c)
    {
        var skeleton = c.Skeleton;
        int height = Host.FollowGround(c, (short)skeleton.S32(0, 0x5C), (short)skeleton.S32(0, 0x60), (short)skeleton.S32(0, 0x64));
        // +60 always receives the ground height, even when the root is left where it is.
        c.Set16(0x60, height);
        if (c.U8(54) == 0) skeleton.Set32(0, 0x60, (short)height);
    }
    #endregion

    #region Tracks
    /// <summary>Advance every record's rotation, translation and scale tracks by one tick;
    /// returns the end-test flags of all of them.</summary>
    public int UpdateTracks(GearSkeleton s, int group, int scale)
    {
        int flags = 0;
        for (int r = s.Count, i = 0; i < r; i++)
        {
            var rot = s.Tracks[i, 0];
            // Within each record the channels run in order: rotation, translation, scale.
            if (rot is not null) flags |= UpdateRotation(s, i, rot, group);
            var pos = s.Tracks[i, 1];
            if (pos is not null) flags |= UpdateTranslation(s, i, pos, group, scale);
            var sc = s.Tracks[i, 2];
            if (sc is not null) flags |= UpdateScale(s, i, sc, group);
        }
        return flags;
    }

    private static int Quotient(int value, int divisor) => Divide(value, divisor);
    /// <summary>
    /// Start plus delta times (tick+1) over duration: delta 1000 over 4 ticks gives 250 on tick 0
    /// and 1000 on tick 3.
    /// </summary>
    private static int Linear(GearTrack t, int axis)
        => Quotient(t.S16(10 + axis * 2) * (short)(t.U16(0x10) + 1), t.S16(0x12));

    private int UpdateRotation(GearSkeleton s, int r, GearTrack t, int group)
    {
        int mode = t.Mode, mask = mode & 15;
        switch (mask)
        {
            // In the streamed modes 0 to 2, mode bits 0x10, 0x20 and 0x40 skip the x, y and z
            // axes; nothing is read for a skipped axis.
            case 0: // immediate: three 16-bit rotations
                for (int k = 0; k < 3; k++)
                    if ((mode & (0x10 << k)) == 0)
                        s.Set16(r, 0x54 + k * 2, t.StreamU16());
                break;
            case 1: // delta: byte each, -128 escapes to a 16-bit word stored over the record
                for (int k = 0; k < 3; k++)
                    if ((mode & (0x10 << k)) == 0)
                    {
                        int delta = t.StreamS8();
                        if (delta == -128)
                        {
                            // After the -128 escape, the next two bytes (low, then signed high)
                            // replace the angle outright.
                            int lo = t.StreamU8(), hi = t.StreamS8();
                            s.Set16(r, 0x54 + k * 2, lo | hi << 8);
                        }
                        else s.Set16(r, 0x54 + k * 2, s.U16(r, 0x54 + k * 2) + delta);
                    }
                break;
            case 2: // free run
                for (int k = 0; k < 3; k++)
                    if ((mode & (0x10 << k)) == 0)
                        s.Set16(r, 0x54 + k * 2, s.U16(r, 0x54 + k * 2) + t.StreamU16());
                break;
            case 3: // linear: position = start + travelled/duration*delta
                for (int k = 0; k < 3; k++)
                    s.Set16(r, 0x54 + k * 2, t.U16(4 + k * 2) + Linear(t, k));
                break;
            case 4: // approach: a share of the remaining distance each tick
                {
                    // Approach moves a share of 1/duration of what remains each tick; +10 holds
                    // the absolute target. Distance 100 over 4 moves 25, then 18, and so on.
                    int remainder = t.S16(0x12);
                    var d = new int[3];
                    for (int k = 0; k < 3; k++) d[k] = Quotient(t.S16(10 + k * 2) - s.S16(r, 0x54 + k * 2), remainder);
                    // Once every step truncates to zero, it snaps to the target and sets the
                    // counter to the duration, so End ends or loops it. Otherwise the counter is
                    // reset and the track never runs out.
                    if ((short)d[0] == 0 && (short)d[1] == 0 && (short)d[2] == 0)
                    {
                        t.Set16(0x10, remainder);
                        for (int k = 0; k < 3; k++) s.Set16(r, 0x54 + k * 2, t.U16(10 + k * 2));
                    }
                    else
                    {
                        for (int k = 0; k < 3; k++) s.Set16(r, 0x54 + k * 2, d[k] + s.U16(r, 0x54 + k * 2));
                        t.Set16(0x10, 0);
                    }
                    break;
                }
            case 5: // speed: step echoed back into the start, re-applied to the record
                for (int k = 0; k < 3; k++)
                {
                    // Speed mode adds the step to its start word each tick and then adds that
                    // start to the angle, so the turn accelerates.
                    t.Set16(4 + k * 2, t.U16(4 + k * 2) + t.U16(10 + k * 2));
                    s.Set16(r, 0x54 + k * 2, s.U16(r, 0x54 + k * 2) + t.U16(4 + k * 2));
                }
                break;
            case 7 or 8: // aim at the track's point, at most the limit per tick; 7 also pitches
                {
                    int dx = t.S16(10) - s.S32(r, 0x5C), dy = t.S16(12) - s.S32(r, 0x60), dz = t.S16(14) - s.S32(r, 0x64);
                    int length = Root(dx * dx + dy * dy + dz * dz) + 1;
                    var ratan = Arctangent ?? throw new GearProgramException(
                        "Gear aim track (800a0d9c) needs the kernel arctangent (ratan2 8004b32c).");
                    // The limit per tick grows with the current distance relative to the starting
                    // one (+4) and with the counter (+10), weighted by +8.
                    int limit = t.S16(0x06) + Quotient((length + t.S16(0x10)) * t.S16(0x08), t.S16(0x04));
                    Aim(s, r, 0x56, ratan.Atan2(-dx, -dz), limit);
                    if ((mode & 15) == 7) Aim(s, r, 0x54, ratan.Atan2(dy, Root(dx * dx + dz * dz)), limit);
                    int remainder = t.S16(0x10);
                    // The counter is capped near 32000 so it cannot wrap.
                    if (remainder < 32000) t.Set16(0x10, remainder + t.U16(0x12));
                    s.Set8(r, 5, 1);
                    s.Set8(r, 4, 1);
                    // Aim tracks bypass End: they never finish or loop on their own and add no
                    // flags.
                    return 0;
                }
        }
        return End(s, r, 0, t, group, true, true);
    }

    /// <summary>Step a rotation word toward the angle along the shorter arc, by at most the limit.</summary>
    private static void Aim(GearSkeleton s, int r, int at, int angle, int limit)
    {
        int current = s.S16(r, at);
        // Signed shorter arc in 12 bits. With current 100, angle 4000 and limit 50, raw is -196,
        // so the angle moves to 50.
        int raw = angle - current & 4095;
        if (raw >= 2048) raw -= 4096;
        int stepped = Math.Abs(raw) < limit ? current + raw : (raw >= 0 ? current + limit : current - limit);
        s.Set16(r, at, stepped);
    }

    private int UpdateTranslation(GearSkeleton s, int r, GearTrack t, int group, int scale)
    {
        int mode = t.Mode, mask = mode & 15;
        switch (mask)
        {
            case 0:
                for (int k = 0; k < 3; k++)
                    if ((mode & (0x10 << k)) == 0)
                        s.Set32(r, 0x5C + k * 4, (short)t.StreamU16());
                break;
            case 1:
                for (int k = 0; k < 3; k++)
                    if ((mode & (0x10 << k)) == 0)
                    {
                        int delta = t.StreamS8();
                        if (delta == -128) { int lo = t.StreamU8(), hi = t.StreamS8(); s.Set32(r, 0x5C + k * 4, lo | hi << 8); }
                        else s.Set32(r, 0x5C + k * 4, s.S32(r, 0x5C + k * 4) + delta);
                    }
                break;
            // Free-run offsets are scaled by the record's own scale words, turned by its world
            // rotation and multiplied by the motion scale, as Integrate does for the root.
            case 2: // free run through the record's matrix, scaled by its scale words
            {
                int dx = 0, dy = 0, dz = 0;
                if ((mode & 16) == 0) dx = (short)t.StreamU16();
                if ((mode & 32) == 0) dy = (short)t.StreamU16();
                if ((mode & 64) == 0) dz = (short)t.StreamU16();
                dx = (short)(dx * s.S16(r, 0x4C) >> 12);
                dy = (short)(dy * s.S16(r, 0x4E) >> 12);
                dz = (short)(dz * s.S16(r, 0x50) >> 12);
                var rotation = s.Matrix(r, 0x2C);
                var moved = BattlingMath.ApplyShort(rotation, dx, dy, dz, false);
                s.Set32(r, 0x5C, s.S32(r, 0x5C) + (scale * moved.X >> 12));
                s.Set32(r, 0x60, s.S32(r, 0x60) + (scale * moved.Y >> 12));
                s.Set32(r, 0x64, s.S32(r, 0x64) + (scale * moved.Z >> 12));
                break;
            }
            case 3:
                for (int k = 0; k < 3; k++)
                    s.Set32(r, 0x5C + k * 4, t.S16(4 + k * 2) + Linear(t, k));
                break;
            case 4:
                {
                    int remainder = t.S16(0x12);
                    var d = new int[3];
                    // As in rotation approach, but positions have no wrap and the step is
                    // truncated to 16 bits.
                    for (int k = 0; k < 3; k++) d[k] = Quotient(t.S16(10 + k * 2) - s.S32(r, 0x5C + k * 4), remainder);
                    if ((short)d[0] == 0 && (short)d[1] == 0 && (short)d[2] == 0)
                    {
                        t.Set16(0x10, remainder);
                        for (int k = 0; k < 3; k++) s.Set32(r, 0x5C + k * 4, t.S16(10 + k * 2));
                    }
                    else
                    {
                        for (int k = 0; k < 3; k++) s.Set32(r, 0x5C + k * 4, s.S32(r, 0x5C + k * 4) + (short)d[k]);
                        t.Set16(0x10, 0);
                    }
                    break;
                }
            case 5:
                for (int k = 0; k < 3; k++)
                {
                    t.Set16(4 + k * 2, t.U16(4 + k * 2) + t.U16(10 + k * 2));
                    s.Set32(r, 0x5C + k * 4, s.S32(r, 0x5C + k * 4) + t.S16(4 + k * 2));
                }
                break;
        }
        return End(s, r, 1, t, group, true, false);
    }

    private int UpdateScale(GearSkeleton s, int r, GearTrack t, int group)
    {
        // Scale tracks switch on Kind rather than Mode.
        int kind = t.Kind;
        switch (kind)
        {
            case 3:
                for (int k = 0; k < 3; k++)
                    s.Set16(r, 0x4C + k * 2, t.U16(4 + k * 2) + Linear(t, k));
                break;
            case 4:
            {
                int remainder = t.S16(0x12);
                var d = new int[3];
                // Scale approach measures from the track's own start word (+4), not the record,
                // and moves that start toward the target.
                for (int k = 0; k < 3; k++) d[k] = Quotient(t.S16(10 + k * 2) - t.S16(4 + k * 2), remainder);
                if ((short)d[0] == 0 && (short)d[1] == 0 && (short)d[2] == 0)
                {
                    t.Set16(0x10, remainder);
                    for (int k = 0; k < 3; k++) s.Set16(r, 0x4C + k * 2, t.U16(10 + k * 2));
                }
                else
                {
                    for (int k = 0; k < 3; k++)
                    {
                        t.Set16(4 + k * 2, d[k] + t.U16(4 + k * 2));
                        s.Set16(r, 0x4C + k * 2, t.U16(4 + k * 2));
                    }
                    t.Set16(0x10, 0);
                }
                break;
            }
            case 5:
                for (int k = 0; k < 3; k++)
                {
                    t.Set16(4 + k * 2, t.U16(4 + k * 2) + t.U16(10 + k * 2));
                    s.Set16(r, 0x4C + k * 2, s.U16(r, 0x4C + k * 2) + t.U16(4 + k * 2));
                }
                break;
        }
        return End(s, r, 2, t, group, false, true);
    }

    /// <summary>The shared tail: loop forward, or count a finite repeat down, or stop.</summary>
    private int End(GearSkeleton s, int r, int channel, GearTrack t, int group, bool streams, bool rotationDirty)
    {
        // The counter advances before the test: a duration of 4 ends or loops on its fourth call.
        t.Set16(0x10, t.U16(0x10) + 1);
        int result;
        bool owned = t.Group == group;
        // Bits 0x100, 0x200 and 0x400 mean running, ended and looped for any track. Bits 1, 2 and
        // 4 are the same but only for tracks of the controller's group. Timing opcodes 32 to 34
        // read these.
        if (t.S16(0x10) < t.S16(0x12)) result = (owned ? 1 : 0) | 0x100;
        else if (t.Repeat == 0) { result = (owned ? 2 : 0) | 0x200; TrackPool.Free(t); s.Tracks[r, channel] = null; }
        else
        {
            result = (owned ? 4 : 0) | 0x400;
            // Streamed kinds rewind their data. Computed kinds get counter -1, so the next End
            // brings it to 0, and speed tracks also zero their step.
            if (streams && t.Kind < 3)
            { t.Set16(0x10, 0); t.DataCursor = t.DataStart; }
            else
            { t.Set16(0x10, -1);
              if (t.Kind == 5) { t.Set16(10, 0); t.Set16(12, 0); t.Set16(14, 0); } }
        }
        // Translation tracks leave the rotation clean; every channel marks the position dirty.
        if (rotationDirty) s.Set8(r, 5, 1);
        s.Set8(r, 4, 1);
        return result;
    }
    #endregion

    #region Matrices
    /// <summary>Rebuild a record's rotation matrix from its angles, in Y-X-Z order when +06 is set.</summary>
    private static void Rotate(GearSkeleton s, int r, int at)
    {
        var matrix = s.Matrix(r, at);
        int x = s.S16(r, 0x54), y = s.S16(r, 0x56), z = s.S16(r, 0x58);
        // Skeleton byte 6, which opcode 107 sets, picks the order.
        if (s.U8(r, 6) != 0) RotMatrixYxz(x, y, z, ref matrix);
        else BattlingMath.RotMatrix(x, y, z, ref matrix);
        s.SetMatrix(r, at, matrix);
    }

    /// <summary>Rotation matrix from the angles, applied Y, then X, then Z.</summary>
    public static void RotMatrixYxz(int x, int y, int z, ref BattlingMatrix m)
    {
        // Angles are 12-bit (4096 per turn), and sines and cosines are fixed point with 4096 as
        // 1.0.
        var (sinX, cosX) = SinCos(x);
        var (sinY, cosY) = SinCos(y);
        var (sinZ, cosZ) = SinCos(z);
        m.M12 = (short)-sinX;
        m.M02 = (short)(sinY * cosX >> 12);
        m.M22 = (short)(cosY * cosX >> 12);
        m.M10 = (short)(sinZ * cosX >> 12);
        m.M11 = (short)(cosZ * cosX >> 12);
        int sinYSinX = sinY * sinX >> 12;
        m.M00 = (short)((cosY * cosZ >> 12) + (sinYSinX * sinZ >> 12));
        m.M01 = (short)(-(cosY * sinZ >> 12) + (sinYSinX * cosZ >> 12));
        int cosYSinX = cosY * sinX >> 12;
        m.M21 = (short)((sinY * sinZ >> 12) + (cosYSinX * cosZ >> 12));
        m.M20 = (short)(-(sinY * cosZ >> 12) + (cosYSinX * sinZ >> 12));
    }

    /// <summary>The product of the two rotations, carrying the translation of <paramref name="into"/>.</summary>
    private static BattlingMatrix Multiply(in BattlingMatrix a, in BattlingMatrix b, in BattlingMatrix into)
    {
        var left = a;
        // Both translations are cleared so only the rotation parts combine. The result takes
        // `into`'s translation, which lets callers keep a record's position while replacing its
        // rotation.
        left.Tx = 0;
        left.Ty = 0;
        left.Tz = 0;
        var right = b;
        right.Tx = 0;
        right.Ty = 0;
        right.Tz = 0;
        BattlingMath.Compose(left, right, out var product);
        product.Tx = into.Tx;
        product.Ty = into.Ty;
        product.Tz = into.Tz;
        return product;
    }

    private static void Store(GearSkeleton s, int r, int at, in BattlingMatrix m)
    {
        s.SetMatrix(r, at, m);
        // The word right after each matrix's nine entries holds the sign of M22: -1 when negative,
        // else 0.
        s.Set16(r, at + 18, m.M22 < 0 ? -1 : 0);
    }

    private static BattlingMatrix Diagonal(int x, int y, int z)
        => new BattlingMatrix { M00 = (short)x, M11 = (short)y, M22 = (short)z };

    /// <summary>Build the root's matrix from its angles and scale, then every record's local and
    /// world matrices where its dirty bytes (+04 position, +05 rotation) say so.</summary>
    public static void BuildMatrices(GearSkeleton s, int scale, bool scaled)
    {
        int count = s.Count;
        // The root's position is copied into its world translation (+40..+48) every build, even
        // when clean.
        for (int k = 0; k < 3; k++) s.Set32(0, 0x40 + k * 4, s.S32(0, 0x5C + k * 4));
        Rotate(s, 0, 0x2C);
        var rotation = s.Matrix(0, 0x2C);
        // Root scale is its scale words times the motion scale: 4096 and 8192 give 8192, double
        // size.
        var scaling = Diagonal(scale * s.S16(0, 0x4C) >> 12, scale * s.S16(0, 0x4E) >> 12, scale * s.S16(0, 0x50) >> 12);
        // The local root matrix is rotation times scale, keeping the rotation's translation.
        var local = Multiply(rotation, scaling, s.Matrix(0, 0x0C));
        local.Tx = rotation.Tx;
        local.Ty = rotation.Ty;
        local.Tz = rotation.Tz;
        Store(s, 0, 0x0C, local);
        // Records are visited in index order and read their parent's state from this pass, so a
        // parent must come before its children.
        for (int r = 1; r < count; r++)
        {
            int parent = s.Parents[r];
            if (scaled)
            {
                // In the scaled build a dirty parent dirties both bytes of the child, so scale
                // changes reach the whole subtree.
                if (parent >= 0 && s.U8(parent, 5) == 1) s.Set8(r, 5, 1);
                if (parent >= 0 && s.U8(parent, 4) == 1) s.Set8(r, 4, 1);
                if (s.U8(r, 5) != 0)
                {
                    Rotate(s, r, 0x0C);
                    var matrix = s.Matrix(r, 0x0C);
                    matrix = Multiply(matrix, Diagonal(s.U16(r, 0x4C), s.U16(r, 0x4E), s.U16(r, 0x50)), matrix);
                    if (parent >= 0)
                    {
                        // Undoes the parent's scale: 16777216 is 4096 squared, so a parent scale
                        // of 8192 gives 2048, a half. A zero parent scale throws.
                        var inverse = Diagonal(Divide(16777216, s.S16(parent, 0x4C)),
                            Divide(16777216, s.S16(parent, 0x4E)), Divide(16777216, s.S16(parent, 0x50)));
                        matrix = Multiply(inverse, matrix, matrix);
                    }
                    Store(s, r, 0x0C, matrix);
                }
            }
            else
            {
                if (s.U8(r, 5) != 0)
                {
                    Rotate(s, r, 0x0C);
                    // The unscaled build clears the rotation byte as soon as it rebuilds; the
                    // scaled build clears it in the final loop.
                    s.Set8(r, 5, 0);
                }
                if (parent >= 0 && s.U8(parent, 4) == 1) s.Set8(r, 4, 1);
            }
            if (s.U8(r, 4) != 0)
            {
                // A dirty position goes into the local translation, and the world matrix is the
                // parent's world matrix times the local one.
                for (int k = 0; k < 3; k++) s.Set32(r, 0x20 + k * 4, s.S32(r, 0x5C + k * 4));
                if (parent >= 0)
                {
                    BattlingMath.Compose(s.Matrix(parent, 0x2C), s.Matrix(r, 0x0C), out var world);
                    Store(s, r, 0x2C, world);
                }
                else
                {
                    // A record with no parent copies its whole local block, 32 bytes from +0c
                    // (matrix, sign word, translation), into its world block at +2c.
                    Array.Copy(s.Records, r * 124 + 12, s.Records, r * 124 + 44, 32);
                }
            }
        }
        // The root's dirty bytes are never cleared here.
        for (int r = 1; r < count; r++)
        {
            s.Set8(r, 4, 0);
            if (scaled) s.Set8(r, 5, 0);
        }
    }
    #endregion

    #region Track release
    /// <summary>Free every track that is not held (group 255).</summary>
    public void ReleaseAll(GearSkeleton s)
    {
        for (int r = 0; r < s.Count; r++)
            for (int channel = 0; channel < 3; channel++)
            {
                var track = s.Tracks[r, channel];
                // Held tracks (group 255) survive; aim tracks (254) do not.
                if (track is not null && track.Group != 255)
                {
                    TrackPool.Free(track);
                    s.Tracks[r, channel] = null;
                }
            }
    }

    public void ReleaseGroup(GearSkeleton s, int group)
    {
        for (int r = 0; r < s.Count; r++)
            for (int channel = 0; channel < 3; channel++)
            {
                var track = s.Tracks[r, channel];
                // Only the low byte of the group is compared.
                if (track is not null && track.Group == (group & 0xff))
                {
                    TrackPool.Free(track);
                    s.Tracks[r, channel] = null;
                }
            }
    }

    /// <summary>Free a record's tracks on the channels the mask selects.</summary>
    public void ReleaseRecord(GearSkeleton s, int record, int mask)
    {
        // Records past the skeleton are ignored without error.
        if (record >= s.Count) return;
        for (int channel = 0; channel < 3; channel++)
        {
            // Mask bit 0 is rotation, bit 1 translation, bit 2 scale.
            if ((mask & 1 << channel) == 0) continue;
            var track = s.Track(record, channel);
            if (track is not null)
            {
                TrackPool.Free(track);
                s.Tracks[record, channel] = null;
            }
        }
    }
    #endregion

    #region Poses
    /// <summary>Where a pose's static triples start: after the track table unless +06 is set.</summary>
    private static int Statics(byte[] pose)
        => 24 + (PoseS16(pose, 6) == 0 ? (PoseU16(pose, 0x0C) + 1) * 6 : 0);

    /// <summary>Write a pose's static rotations and positions to every record whose track is not held.</summary>
    public static void StaticPose(GearSkeleton s, byte[] pose)
    {
        // Header bit 0 means the pose has no rotations and bit 1 no positions. Otherwise a
        // rotation and a position triple alternate for each record from 1, until each count runs
        // out. The root is never written.
        int flags = PoseU16(pose, 0x04);
        int bones = PoseU16(pose, 0x0C), scales = PoseU16(pose, 0x0E);
        int at = Statics(pose);
        int rotationCount = 0, scaleCount = 0;
        for (int r = 1; r < s.Count; r++)
        {
            if ((flags & 1) == 0 && rotationCount < bones)
            {
                int x = PoseS16(pose, at), y = PoseS16(pose, at + 2), z = PoseS16(pose, at + 4);
                at += 6; rotationCount++;
                // Only changed records are written and marked dirty, and a held track on that
                // channel blocks the write.
                if (s.S16(r, 0x54) != x || s.S16(r, 0x56) != y || s.S16(r, 0x58) != z)
                {
                    var track = s.Tracks[r, 0];
                    if (track is null || track.Group != 255)
                    {
                        s.Set16(r, 0x54, x);
                        s.Set16(r, 0x56, y);
                        s.Set16(r, 0x58, z);
                        s.Set8(r, 4, 1);
                        s.Set8(r, 5, 1);
                    }
                }
            }
            if ((flags & 2) == 0 && scaleCount < scales)
            {
                int x = PoseS16(pose, at), y = PoseS16(pose, at + 2), z = PoseS16(pose, at + 4);
                at += 6; scaleCount++;
                if (s.S32(r, 0x5C) != x || s.S32(r, 0x60) != y || s.S32(r, 0x64) != z)
                {
                    var track = s.Tracks[r, 1];
                    if (track is null || track.Group != 255)
                    {
                        s.Set32(r, 0x5C, x);
                        s.Set32(r, 0x60, y);
                        s.Set32(r, 0x64, z);
                        s.Set8(r, 4, 1);
                    }
                }
            }
        }
    }

    /// <summary>The record's existing track, or a fresh one; a held track (group 255) is left alone.</summary>
    private GearTrack Claim(GearSkeleton s, int r, int channel, out bool held)
    {
        held = false;
        var existing = s.Tracks[r, channel];
        if (existing is not null)
        {
            // Held tracks yield null with held set, so callers can tell "leave alone" apart from
            // an empty pool.
            if (existing.Group == 255) { held = true; return null; }
            return existing;
        }
        return TrackPool.Allocate();
    }

    private static void Fill(GearTrack t, int mode, int repeat, int group, int ticks)
    {
        // The tick counter starts at 0 and the duration is `ticks`; stream data is cleared.
        t.InUse = true; t.Mode = mode; t.Repeat = repeat; t.Group = group; t.Set16(0x10, 0); t.Set16(0x12, ticks);
        t.Data = Array.Empty<byte>();
    }

    /// <summary>Move every record toward the pose's static rotations and positions over the ticks;
    /// records already there lose their unheld tracks.</summary>
    public void TransitionPose(GearSkeleton s, byte[] pose, int ticks, int approach, int repeat, int group)
    {
        // Zero ticks becomes one, so the tracks' division by the duration cannot fail.
        if (ticks == 0) ticks = 1;
        approach &= 1; repeat &= 1; group &= 255;
        int flags = PoseU16(pose, 0x04);
        int bones = PoseU16(pose, 0x0C), scales = PoseU16(pose, 0x0E);
        int at = Statics(pose);
        int rotationCount = 0, scaleCount = 0;
        for (int r = 1; r < s.Count; r++)
        {
            bool track = false;
            if ((flags & 1) == 0 && rotationCount < bones)
            {
                int x = PoseS16(pose, at), y = PoseS16(pose, at + 2), z = PoseS16(pose, at + 4);
                at += 6; rotationCount++;
                bool dirty = s.S16(r, 0x54) != x || s.S16(r, 0x56) != y || s.S16(r, 0x58) != z;
                if (dirty)
                {
                    var t = Claim(s, r, 0, out bool held);
                    if (held) track = true;
                    else if (t is not null)
                    {
                        Fill(t, approach + 3, repeat, group, ticks);
                        for (int k = 0; k < 3; k++)
                        {
                            int point = s.U16(r, 0x54 + k * 2);
                            t.Set16(4 + k * 2, point);
                            // Rotations take the shorter arc. Approach (mode 4) stores the
                            // absolute end on that arc, linear (mode 3) stores the delta. Point
                            // 4000 to 100 gives delta 196, so approach stores 4196.
                            int delta = new[] { x, y, z }[k] - (short)point & 4095;
                            if (delta >= 2048) delta -= 4096;
                            t.Set16(10 + k * 2, approach != 0 ? delta + point : delta);
                        }
                        s.Tracks[r, 0] = t;
                        track = true;
                    }
                }
            }
            // A record that is already in place, or has no triple, loses its unheld rotation track
            // so an old animation does not keep moving it.
            if (!track)
            {
                var old = s.Tracks[r, 0];
                if (old is not null && old.Group != 255) { TrackPool.Free(old); s.Tracks[r, 0] = null; }
            }
            track = false;
            if ((flags & 2) == 0 && scaleCount < scales)
            {
                int x = PoseS16(pose, at), y = PoseS16(pose, at + 2), z = PoseS16(pose, at + 4);
                at += 6; scaleCount++;
                bool dirty = s.S32(r, 0x5C) != x || s.S32(r, 0x60) != y || s.S32(r, 0x64) != z;
                if (dirty)
                {
                    var t = Claim(s, r, 1, out bool held);
                    if (held) track = true;
                    else if (t is not null)
                    {
                        Fill(t, approach + 3, repeat, group, ticks);
                        for (int k = 0; k < 3; k++)
                        {
                            // Positions use their low 16 bits and take no arc wrap.
                            int point = s.S32(r, 0x5C + k * 4) & 0xffff;
                            t.Set16(4 + k * 2, point);
                            int goal = new[] { x, y, z }[k];
                            t.Set16(10 + k * 2, approach != 0 ? goal : goal - point);
                        }
                        s.Tracks[r, 1] = t;
                        track = true;
                    }
                }
            }
            if (!track)
            {
                var old = s.Tracks[r, 1];
                if (old is not null && old.Group != 255) { TrackPool.Free(old); s.Tracks[r, 1] = null; }
            }
        }
    }

    /// <summary>Start a pose's animation streams: a pose with +06 set is static; otherwise each
    /// addressed record gets a rotation and a translation track from its stream offsets, and with
    /// <paramref name="statics"/> the static triples are written first.</summary>
    public void TrackPose(GearSkeleton s, byte[] pose, int repeat, int group, bool statics)
    {
        // A pose with +06 set has no streams: it frees unheld tracks and writes its statics.
        if (PoseU16(pose, 6) != 0)
        {
            ReleaseAll(s);
            StaticPose(s, pose);
            return;
        }
        repeat &= 1; group &= 255;
        int flags = PoseU16(pose, 0x04);
        int bones = PoseU16(pose, 0x0C), scales = PoseU16(pose, 0x0E);
        // Entries cover the root plus the bone count, clamped to the skeleton.
        int addressed = bones + 1 < s.Count ? bones + 1 : s.Count;
        // A pose that does not repeat runs one tick short, so End frees its tracks on the last
        // frame.
        int ticks = PoseU16(pose, 0x02) - (repeat == 0 ? 1 : 0);
        // Static triples follow the table, and stream data follows the statics; stream offsets in
        // the table are relative to that data start.
        int at = 24 + (bones + 1) * 6, data = at + (((flags & 1) == 0 ? bones : 0) + ((flags & 2) == 0 ? scales : 0)) * 6;
        int rotCount = 0, sclCount = 0;
        for (int i = 0; i < addressed; i++)
        {
            // Each six-byte entry has the rotation and translation stream offsets (0xffff for
            // none) and, at +4 and +5, their mode bytes.
            int offset = 24 + i * 6;
            for (int channel = 0; channel < 2; channel++)
            {
                int opcode = PoseU16(pose, offset + channel * 2);
                GearTrack next = null;
                bool want = opcode != 0xffff;
                if (want)
                {
                    var flagged = Claim(s, i, channel, out bool held);
                    if (held) want = false;
                    else next = flagged;
                }
                if (statics)
                {
                    bool rotation = channel == 0;
                    // The static cursor advances for each triple the pose has, even when a held
                    // track blocks the write, so later triples stay aligned.
                    if ((flags & (1 << channel)) == 0 && i != 0
                        && (rotation ? rotCount < bones : sclCount < scales))
                    {
                        if (want)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                int value = PoseS16(pose, at + k * 2);
                                if (rotation) s.Set16(i, 0x54 + k * 2, value); else s.Set32(i, 0x5C + k * 4, value);
                            }
                            s.Set8(i, 4, 1);
                            if (rotation) s.Set8(i, 5, 1);
                        }
                        at += 6;
                        if (rotation) rotCount++; else sclCount++;
                    }
                }
                if (want)
                {
                    if (next is not null)
                    {
                        Fill(next, pose[offset + 4 + channel], repeat, group, ticks);
                        next.Stream(pose, data + opcode);
                        s.Tracks[i, channel] = next;
                    }
                }
                else if (!statics && opcode == 0xffff && i != 0)
                {
                    var walked = s.Tracks[i, channel];
                    if (walked is not null && walked.Group != 255) { TrackPool.Free(walked); s.Tracks[i, channel] = null; }
                }
            }
        }
    }
    #endregion

    #region Timelines
    /// <summary>Point the controller's timeline at a pose's records: frame and count at +98..+9e,
    /// loop length the pose's ticks when repeating, start offset from +14/+16.</summary>
    public static void PoseTimeline(GearController c, byte[] pose, int repeat)
    {
        int channel = PoseU16(pose, 0x12);
        // A pose with no timeline records stops the timeline.
        if (channel == 0) { c.Set16(0x98, -1); return; }
        c.Set16(0x98, 0);
        // A looping timeline rewinds after the pose's frame count; otherwise +9a is -1 and it
        // never rewinds.
        c.Set16(0x9a, repeat != 0 ? PoseU16(pose, 2) : -1);
        c.Set16(0x9c, 0);
        c.Set16(0x9e, channel);
        // The start is a 32-bit offset into the pose, low word at +14 and high word at +16.
        int start = PoseU16(pose, 0x14) | PoseU16(pose, 0x16) << 16;
        c.TimelineData = pose;
        c.CallReturn = start;
        c.TimelineStart = start;
    }
    #endregion

    #region Bone commands
    /// <summary>Start one track on a record's channel — 0 rotation (+54), 1 translation (+5c),
    /// 2 scale (+4c) — from start to target; bit 5 of the selector adds the live value to the
    /// start, bit 6 to the target, and bit 7 repeats it on the record's children.</summary>
    public void BoneTrack(GearController c, int record, int selector, int mode, int group, int repeat, int[] start, int[] target, int ticks)
    {
        var s = c.Skeleton;
        // Selector values of 3 and up in the low bits fall back to the scale channel.
        int channel = Math.Min(selector & 7, 2);
        int Live(int axis)
        {
            // The live translation uses its low 16 bits, to fit the 16-bit track words.
            return channel switch { 0 => s.U16(record, 0x54 + axis * 2), 1 => s.S32(record, 0x5C + axis * 4) & 0xffff, _ => s.U16(record, 0x4C + axis * 2) };
        }
        var t = s.Track(record, channel) ?? TrackPool.Allocate();
        if (t is not null)
        {
            t.InUse = true;
            t.Mode = mode + 3;
            t.Repeat = repeat;
            t.Group = group;
            t.Data = Array.Empty<byte>();
            for (int k = 0; k < 3; k++)
            {
                int live = (selector & 0x20) != 0 ? Live(k) : 0;
                // Bit 5 adds the live value to the start, bit 6 to the target. Selector 0x21 with
                // start y 10 and live y 50 starts at 60.
                int from = (selector & 0x40) != 0 ? Live(k) : 0;
                t.Set16(4 + k * 2, start[k] + live);
                // Mode 0 becomes linear (3) and stores the delta; mode 1 becomes approach (4) and
                // stores the absolute target; higher modes store the target as a per-tick speed
                // step.
                t.Set16(10 + k * 2, mode == 0 ? target[k] + from - t.U16(4 + k * 2) : target[k] + from);
            }
            t.Set16(0x10, 0);
            t.Set16(0x12, ticks);
            // Linear and approach tracks first snap the record to the start; speed tracks begin
            // from the record's current value.
            if (mode < 2)
                for (int k = 0; k < 3; k++)
                {
                    if (channel == 0) s.Set16(record, 0x54 + k * 2, t.U16(4 + k * 2));
                    else if (channel == 1) s.Set32(record, 0x5C + k * 4, t.S16(4 + k * 2));
                    else s.Set16(record, 0x4C + k * 2, t.U16(4 + k * 2));
                }
            s.Tracks[record, channel] = t;
        }
        if ((selector & 0x80) == 0) return;
        // Children get the same start and target triples, relative flags included.
        for (int i = 1; i < s.Count; i++)
            if (s.Parents[i] == record) BoneTrack(c, i, selector, mode, group, repeat, start, target, ticks);
    }

    /// <summary>Write three bone words on the channel the mode's low bits select, added to the
    /// current ones when bit 5 is set, and on the children too when bit 7 is set.</summary>
    public static void BoneWrite(GearSkeleton s, int record, int mode, int x, int y, int z)
    {
        bool add = (mode & 32) != 0;
        var components = new[] { x, y, z };
        for (int k = 0; k < 3; k++)
        {
            switch (mode & 7)
            {
                // The low three bits pick the channel: 0 angles, 1 positions (the value taken as
                // signed 16-bit), anything else scale.
                case 0: s.Set16(record, 0x54 + k * 2, (add ? s.U16(record, 0x54 + k * 2) : 0) + components[k]); break;
                case 1: s.Set32(record, 0x5C + k * 4, (add ? s.S32(record, 0x5C + k * 4) : 0) + (short)components[k]); break;
                default: s.Set16(record, 0x4C + k * 2, (add ? s.U16(record, 0x4C + k * 2) : 0) + components[k]); break;
            }
        }
        // Both dirty bytes are set on every channel, so the next BuildMatrices rebuilds the
        // record.
        s.Set8(record, 4, 1);
        s.Set8(record, 5, 1);
        if ((mode & 128) == 0) return;
        for (int i = 1; i < s.Count; i++)
            if (s.Parents[i] == record) BoneWrite(s, i, mode, x, y, z);
    }

    public static void Visibility(GearSkeleton s, int record, int value)
    {
        // Bit 0 of the value is the visibility; bit 7 repeats it on every descendant.
        s.Set8(record, 7, value & 1);
        if ((value & 128) == 0) return;
        for (int i = 1; i < s.Count; i++)
            if (s.Parents[i] == record) Visibility(s, i, value);
    }

    private static void Reach(GearController c, byte[] pose)
        => c.Set16(0x8e, Math.Abs(PoseS16(pose, 0x10) * (c.MotionScale * c.Skeleton.S16(0, 0x50) >> 12) >> 12));
    #endregion

    internal static (int, int) SinCos(int angle)
    {
        // The angle wraps to 16 bits. A negative angle takes the sine of its magnitude, negated,
        // and the cosine unchanged.
        short signed = (short)angle;
        return signed >= 0
            ? (BattlingMath.Sin(signed & 4095), BattlingMath.Cos(signed & 4095))
            : (-BattlingMath.Sin(-signed & 4095), BattlingMath.Cos(-signed & 4095));
    }
}
