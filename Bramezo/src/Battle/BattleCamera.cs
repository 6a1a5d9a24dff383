/*
 * Moves a battle camera's eye and target toward goal points, which come from one of several
 * sources. Mode 1 frames a masked set of subjects. Mode 2 copies 16.16 positions that controller
 * tasks publish. Mode 3 orbits one subject. Mode 4 hands the eye and target to nine gear tracks
 * that UpdateTracks steps directly. Start seeds the points, SetMode, Frame or AttachController
 * pick the source, and Update runs once per frame to ease toward the goals and derive range and
 * angles. LookAt builds the 4.12 fixed-point view matrix, the entry helpers turn view depth into
 * ordering-table slots, and Shake adds an offset whose sign flips.
 */
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo.Battle;

public sealed partial class BattleCamera
{
    /// <summary>
    /// A unit vector in 4.12 fixed point, where 4096 is 1.0. LookAt uses it as the reference up
    /// direction.
    /// </summary>
    public static readonly BattlePoint Up = new(0, 4096, 0);
    public int GeomOffsetX = 160;
    public int GeomOffsetY = 164;
    public int Rate = 512;
    public int Mask = -1;
    public int Smoothing = 1;
    public short Pitch = 192;
    public int OrbitDistance = 512;
    public short OrbitAngle = 192;

    /// <summary>
    /// Each role holds at most one controller. A later task replaces the holder only when the new
    /// task's halfword 0x34 is 1 and the holder's is not.
    /// </summary>
    public BattleEffectTask? EyeTask;
    public BattleEffectTask? TargetTask;
    /// <summary>
    /// Counts every attach, including tasks that were not installed. It wraps at 8 bits, and
    /// EndController restores RestoreMode when it falls back to 0.
    /// </summary>
    public int ControllerCount;
    /// <summary>
    /// The goals as they stood when a role's first controller attached. EndController puts them
    /// back unless Locked is set.
    /// </summary>
    private BattlePoint _savedEyeGoal, _savedTargetGoal;
    public Action<BattleEffectTask>? ReleaseController;
    public const int EyeType = 10;
    public const int TargetType = 11;

    public const int ScreenDistance = 512;
    public const int OffsetX = 160, OffsetY = 164;
    public const int FrameCentreX = 160, FrameCentreY = 164, FrameRadius = 120;
    public int Mode, RestoreMode;
    public bool Locked, GearHeightsOff;
    public short Yaw, Roll;
    public int Distance;
    public short SharedDistance;
    public BattlePoint EyeGoal, TargetGoal, Eye, Target;
    public short ViewPitch, ViewYaw;
    public int ViewRange;
    public (int X, int Y, int Z) EyeController, TargetController;
    /// <summary>
    /// The role is the 4-bit field at bits 13–16 of word 0x40. The value 10 means eye, and any
    /// other value counts as target.
    /// </summary>
    private static bool IsEye(BattleEffectTask task) => ((task.U32(0x40) >> 13) & 0xF) == EyeType;
    public void AttachController(BattleEffectTask task)
    {
        bool eye = IsEye(task);
        BattleEffectTask? old = eye ? EyeTask : TargetTask;
        if (old == null)
        {
            if (eye) { EyeTask = task; _savedEyeGoal = EyeGoal; }
            else { TargetTask = task; _savedTargetGoal = TargetGoal; }
        }
        else if (old.U16(0x34) != 1 && task.U16(0x34) == 1)
        {
            EndController(old);
            if (eye) EyeTask = task; else TargetTask = task;
        }
        else
        {
            // The current holder keeps its slot, and the newcomer is only given Wait 0 and Cursor
            // -1, yet it is still counted below.
            task.Wait = 0; task.Cursor = -1;
        }
        ControllerCount = (ControllerCount + 1) & 0xFF;
        task.Set16(0x32, (task.SpeedWord & 4) != 0 ? 2048 : 0);
        // Mode 2 seeds both controllers from the present goals, so controller motion starts where
        // the camera already aims.
        SetMode(2);
    }
    public void PublishController(BattleEffectTask task)
    {
        // Three signed words at offsets 0, 4 and 8, in 16.16 fixed point; Update shifts them right
        // by 16.
        var point = (task.S32(0), task.S32(4), task.S32(8));
        if (IsEye(task)) EyeController = point; else TargetController = point;
    }
    public void EndController(BattleEffectTask task)
    {
        if (IsEye(task))
        {
            // The goal is restored only when the ending task is the one installed, and it is
            // skipped while Locked. A replaced holder from AttachController therefore restores the
            // first saved goal.
            if (ReferenceEquals(EyeTask, task)) { EyeTask = null; if (!Locked) EyeGoal = _savedEyeGoal; }
        }
        else if (ReferenceEquals(TargetTask, task)) { TargetTask = null; if (!Locked) TargetGoal = _savedTargetGoal; }
        ReleaseController?.Invoke(task);
        ControllerCount = (ControllerCount - 1) & 0xFF;
        // RestoreMode may retire controllers in turn. The slot was already cleared above, so the
        // nested call finds it empty and does not recurse further.
        if (ControllerCount == 0) SetMode(RestoreMode);
    }
    private void RetireControllers()
    {
        // Each role is cleared again after EndController in case the slot held a task whose role
        // field no longer matches.
        var eye = EyeTask; if (eye != null) { EndController(eye); EyeTask = null; }
        var target = TargetTask; if (target != null) { EndController(target); TargetTask = null; }
    }
    /// <summary>
    /// The current points are snapped to the goals, so the first Update has no gap to ease across.
    /// </summary>
    public void Start(BattlePoint eye, BattlePoint target)
    { EyeGoal = Eye = eye; TargetGoal = Target = target; Rate = 512; Mask = -1; Smoothing = 1; SetMode(0); }
    /// <summary>
    /// Mode 4 sets Smoothing to 5, which stops the easing in Update because the tracks write Eye
    /// and Target themselves. Any mode other than 2 or 4 ends the attached controllers.
    /// </summary>
    public void SetMode(int mode)
    {
        Mode = mode; Smoothing = 1;
        if (mode == 2)
        {
            EyeController = (EyeGoal.X << 16, EyeGoal.Y << 16, EyeGoal.Z << 16);
            TargetController = (TargetGoal.X << 16, TargetGoal.Y << 16, TargetGoal.Z << 16);
        }
        else if (mode == 4) Smoothing = 5;
        else RetireControllers();
    }
    /// <summary>
    /// SharedDistance takes Distance truncated to 16 bits even when Locked blocks the refit.
    /// </summary>
    public void Frame(int mask, ReadOnlySpan<BattleCameraSubject> subjects)
    { if (!Locked) { SetMode(1); Fit(mask, subjects); } SharedDistance = (short)Distance; }
    /// <summary>The framing mode (1) and the tracks' mode (4).</summary>
    public const int Framed = 1, Tracking = 4;
    /// <summary>Framing backs the eye away in these steps, up to this distance.</summary>
    public const int FitStep = 64, FitLimit = 0x2000;
    /// <summary>
    /// Frames the drawn, unhidden subjects whose bits are set in the mask: the target goal is
    /// their centre (a mounted subject counts from half its height), and the eye backs away
    /// along Yaw and Pitch, from ScreenDistance on, until every subject (and a mounted one's top)
    /// projects within FrameRadius of the frame centre.
    /// </summary>
    void Fit(int mask, ReadOnlySpan<BattleCameraSubject> subjects)
    {
        int count = 0, x = 0, y = 0, z = 0;
        // Only the first 32 slots can be selected, because the mask is a 32-bit int.
        for (int slot = 0; slot < subjects.Length && slot < 32; slot++)
        {
            BattleCameraSubject subject = subjects[slot];
            if ((mask >> slot & 1) == 0 || !subject.Drawn || subject.Hidden) continue;
            // Every counted subject's Y is moved by half its height, whether or not it is mounted.
            x += subject.WholeX; y += subject.WholeY - subject.Height / 2; z += subject.WholeZ;
            count++;
        }
        // With nothing to frame, the goals stay where they are.
        if (count == 0) return;
        // The average truncates toward zero; two subjects at X 100 and 301 give 401 / 2 = 200.
        TargetGoal = new((short)(x / count), (short)(y / count), (short)(z / count));
        // Radius scales each axis by 4, so the limit is four frame radii squared.
        int limit = FrameRadius * 4 * (FrameRadius * 4);
        // Distance runs 512, 576 and so on. At 8128 the test still runs, but at 8192 the next step
        // would exceed FitLimit, so the loop stops with that eye goal untested.
        for (Distance = ScreenDistance; ; Distance += FitStep)
        {
            int horizontal = PsxMath.Round12(BattlingMath.Cos(Pitch) * Distance);
            int elevation = PsxMath.Round12(BattlingMath.Sin(Pitch) * Distance);
            EyeGoal = new((short)(TargetGoal.X - PsxMath.Round12(BattlingMath.Sin(Yaw) * horizontal)),
                (short)(TargetGoal.Y - elevation),
                (short)(TargetGoal.Z - PsxMath.Round12(BattlingMath.Cos(Yaw) * horizontal)));
            // The eye goal is written before this check, so the final distance always leaves a
            // usable goal even when no distance fits.
            if (Distance + FitStep > FitLimit) break;
            GteMatrix view = LookAt(EyeGoal, TargetGoal, Up);
            bool inside = true;
            for (int slot = 0; slot < subjects.Length && slot < 32 && inside; slot++)
            {
                BattleCameraSubject subject = subjects[slot];
                if ((mask >> slot & 1) == 0 || !subject.Drawn || subject.Hidden) continue;
                inside = Radius(view, subject.WholeX, subject.WholeY, subject.WholeZ) <= limit
                    && (!subject.Mounted || Radius(view, subject.WholeX,
                        (short)(subject.WholeY - subject.Height), subject.WholeZ) <= limit);
            }
            // The first distance at which every selected subject fits ends the search, so the eye
            // stays as close as possible.
            if (inside) break;
        }
    }
    int Radius(in GteMatrix view, short x, short y, short z)
    {
        var (projectedX, projectedY) = FieldProjection.RotTransPers(view, ((int)x, (int)y, (int)z),
            ScreenDistance, GeomOffsetX, GeomOffsetY);
        // The shift pair keeps the low 14 bits of the offset from the fixed frame centre, signed,
        // and multiplies them by 4. A projected X of 220 gives 60 × 4 = 240 and adds 57600 to the
        // sum.
        short deltaX = (short)((projectedX - 160) << 18 >> 16);
        int deltaY = (short)((projectedY - 164) << 18 >> 16);
        return deltaX * deltaX + deltaY * deltaY;
    }
    /// <summary>
    /// The mode picks where the goals come from, and mode 0 or 4 leaves them as they are. The
    /// points then ease only when Smoothing is 1.
    /// </summary>
    public void Update(ReadOnlySpan<BattleCameraSubject> subjects, BattleCameraSubject orbit = default,
        Bramezo.Battling.BattlingArctangent? arctangent = null)
    {
        switch (Mode)
        {
            case 1: Fit(Mask, subjects); break;
            case 2:
                EyeGoal = new((short)(EyeController.X >> 16), (short)(EyeController.Y >> 16), (short)(EyeController.Z >> 16));
                TargetGoal = new((short)(TargetController.X >> 16), (short)(TargetController.Y >> 16), (short)(TargetController.Z >> 16));
                break;
            case 3:
                // The orbit eye sits back along Z and up by OrbitAngle. It is not turned by Yaw.
                BattlePoint centre = new(orbit.WholeX, orbit.WholeY, orbit.WholeZ);
                int horizontal = PsxMath.Round12(BattlingMath.Cos(OrbitAngle) * OrbitDistance);
                int elevation = PsxMath.Round12(BattlingMath.Sin(OrbitAngle) * OrbitDistance);
                EyeGoal = new(centre.X, (short)(centre.Y - elevation), (short)(centre.Z - horizontal));
                TargetGoal = centre;
                break;
        }
        if (Smoothing == 1) { Eye = Approach(Eye, EyeGoal, Rate); Target = Approach(Target, TargetGoal, Rate); }
        // The differences are cut to 16 bits before squaring, so the range is measured on wrapped
        // deltas.
        int dx = Target.X - Eye.X, dy = Target.Y - Eye.Y, dz = Target.Z - Eye.Z;
        short sx = (short)dx, sy = (short)dy, sz = (short)dz;
        int flat = sx * sx + sz * sz;
        int horizontalRange = BattlingMath.SquareRoot0(flat);
        ViewRange = BattlingMath.SquareRoot0(flat + sy * sy);
        // Without an arctangent helper, ViewYaw and ViewPitch keep their previous values.
        if (arctangent != null)
        {
            ViewYaw = (short)(-arctangent.Atan2(dz, dx));
            ViewPitch = (short)(-arctangent.Atan2(dy, horizontalRange));
        }
    }
    /// <summary>
    /// Each axis moves by rate / 4096 of its gap, which is one eighth at the default 512: a gap of
    /// 800 steps by 100. A gap of 7 gives 3584 &gt;&gt; 12 = 0, so the point snaps to the goal once
    /// every step is zero. A gap of -7 gives -1, because the shift rounds down.
    /// </summary>
    static BattlePoint Approach(BattlePoint current, BattlePoint goal, int rate)
    {
        int Step(int difference) => int.Clamp((short)rate * (short)difference >> 12, short.MinValue, short.MaxValue);
        int x = Step(goal.X - current.X), y = Step(goal.Y - current.Y), z = Step(goal.Z - current.Z);
        return (x | y | z) == 0 ? goal : new((short)(current.X + x), (short)(current.Y + y), (short)(current.Z + z));
    }
    public GteMatrix View()
        => LookAt(Eye, Target, Up);
    /// <summary>
    /// Forward is the normalised target minus eye, and side is up × forward normalised. The true up
    /// is forward × side, and these three vectors become the matrix rows. The translation is minus
    /// the rotated eye, so the eye maps to the origin.
    /// </summary>
    public static GteMatrix LookAt(BattlePoint eye, BattlePoint target, BattlePoint up)
    {
        var (fx, fy, fz) = Normal(target.X - eye.X, target.Y - eye.Y, target.Z - eye.Z);
        var (cx, cy, cz) = Cross(up.X, up.Y, up.Z, fx, fy, fz);
        var (sx, sy, sz) = Normal(cx, cy, cz);
        var (vx, vy, vz) = Cross(fx, fy, fz, sx, sy, sz);
        var (ux, uy, uz) = Normal(vx, vy, vz);
        var rotation = new GteMatrix(sx, sy, sz, ux, uy, uz, fx, fy, fz, 0, 0, 0);
        var (tx, ty, tz) = Apply(rotation, eye.X, eye.Y, eye.Z);
        return rotation with { TX = -tx, TY = -ty, TZ = -tz };
    }
    static (short X, short Y, short Z) Normal(int x, int y, int z)
    { BattlingMath.Normalize(x, y, z, out var n); return (n.X, n.Y, n.Z); }
    /// <summary>
    /// Inputs are cut to 16 bits, and the products are shifted right by 12 so 4.12 inputs give a
    /// 4.12 result.
    /// </summary>
    static (int X, int Y, int Z) Cross(int ax, int ay, int az, int bx, int by, int bz)
    { long x = (short)ax, y = (short)ay, z = (short)az, r = (short)bx, s = (short)by, t = (short)bz; return ((int)(y * t - z * s >> 12), (int)(z * r - x * t >> 12), (int)(x * s - y * r >> 12)); }
    /// <summary>
    /// Multiplies one row at a time in 64 bits, then shifts right by 12 to drop the matrix's
    /// fixed-point scale.
    /// </summary>
    public static (int X, int Y, int Z) Apply(GteMatrix m, short x, short y, short z)
    {
        int Row(int row) => (int)((long)m[row, 0] * x + (long)m[row, 1] * y + (long)m[row, 2] * z >> 12);
        return (Row(0), Row(1), Row(2));
    }
    /// <summary>
    /// The terms match Rz · Ry · Rx, so a vector is turned about X first, then Y, then Z. All
    /// values are in 4.12.
    /// </summary>
    public static GteMatrix RotMatrix(int x, int y, int z)
    {
        int sinX = BattlingMath.Sin(x), cosX = BattlingMath.Cos(x);
        int sinY = BattlingMath.Sin(y), cosY = BattlingMath.Cos(y);
        int sinZ = BattlingMath.Sin(z), cosZ = BattlingMath.Cos(z);
        int sa = sinX * sinY >> 12, sb = sinY * cosX >> 12;
        return new((short)(cosY * cosZ >> 12), (short)((sa * cosZ >> 12) - (sinZ * cosX >> 12)), (short)((sb * cosZ >> 12) + (sinX * sinZ >> 12)),
            (short)(sinZ * cosY >> 12), (short)((sa * sinZ >> 12) + (cosX * cosZ >> 12)), (short)((sb * sinZ >> 12) - (sinX * cosZ >> 12)),
            (short)-sinY, (short)(sinX * cosY >> 12), (short)(cosX * cosY >> 12), 0, 0, 0);
    }
    /// <summary>
    /// Depth below 0 becomes 0 and depth above 65535 becomes 65535 before any bucketing.
    /// </summary>
    public static int ScreenZ(int viewZ)
        => int.Clamp(viewZ, 0, 65535);
    /// <summary>
    /// Two shifts by 2 make the entry depth / 16 plus the bias; a view Z of 1000 gives 250, then
    /// 62.
    /// </summary>
    public static short SpriteEntry(int viewZ, short bias)
        => OtzEntry(ScreenZ(viewZ) >> 2, bias);
    public GteDepthCue? DepthCue { get; set; }
    public bool DepthCueOverflow(int viewZ)
        => DepthCue is { } cue && cue.NegativeOverflow(ScreenZ(viewZ), ScreenDistance);
    public bool QuadDepthCueOverflow(int z2, int z3) => DepthCueOverflow(z2) || DepthCueOverflow(z3);
    /// <summary>
    /// An overflow gives entry 0, which EntryDrawn rejects.
    /// </summary>
    public short CuedSpriteEntry(int viewZ, short bias) => DepthCueOverflow(viewZ) ? (short)0 : SpriteEntry(viewZ, bias);
    public static short OtzEntry(int otz, short bias) => (short)((otz >> 2) + bias);
    public static short FlatEntry(int viewZ) => OtzEntry(ScreenZ(viewZ) >> 2, 0);
    /// <summary>
    /// The sum × 256 &gt;&gt; 12 is the sum / 16, so four depths of 1000 give 250. QuadEntry then
    /// gives 62, the same bucket a sprite at 1000 gets.
    /// </summary>
    public static int QuadOtz(int z0, int z1, int z2, int z3) => Math.Min(0xFFFF, (ScreenZ(z0) + ScreenZ(z1) + ScreenZ(z2) + ScreenZ(z3)) * 0x100 >> 12);
    public static int QuadEntry(int otz, short bias) => (otz >> 2) + bias;
    /// <summary>
    /// Only entries 1 to 4095 pass; 0 and negatives wrap above the bound when cast to unsigned.
    /// </summary>
    public static bool EntryDrawn(int entry) => (uint)(entry - 1) < 0xFFF;
    /// <summary>
    /// Inverts the divide by 16, returning the middle of the 16-unit bucket: entry 62 gives 1000.
    /// </summary>
    public static int EntryViewZ(int entry) => (entry << 4) + 8;

    public const int EntryShift = 2, Entries = 0x1000;
    bool _shaking;
    BattlePoint _shakeNow, _shakeFrom, _shakeGoal;
    int _shakeCounter, _shakeLeft, _shakeSteps;
    public BattlePoint ShakeOffset { get; private set; }
    public bool Shaking => _shaking;

    public BattlePoint ShakeAmplitude => _shakeNow;
    public int ShakeStepsLeft => _shakeLeft;
    /// <summary>
    /// The amplitude eases from its present value, or from zero, to the goal over ticks × 2 calls
    /// of StepShake. This call makes the first step.
    /// </summary>
    public void Shake(int x, int y, int z, int ticks)
    {
        if (!_shaking) { _shaking = true; _shakeFrom = _shakeNow = default; _shakeCounter = 0; }
        else _shakeFrom = _shakeNow; // continue smoothly from the present amplitude
        _shakeGoal = new((short)x, (short)y, (short)z);
        // With ticks 0 both counts are 0, and the amplitude jumps straight to the goal.
        _shakeLeft = _shakeSteps = ticks << 1;
        StepShake();
    }
    /// <summary>
    /// Run once per shake step: eases the amplitude, then sets ShakeOffset with a sign that flips
    /// every two calls.
    /// </summary>
    public void StepShake()
    {
        if (!_shaking) return;
        if (_shakeLeft == 0) _shakeNow = _shakeGoal;
        else
        {
            _shakeLeft--;
            // Halving both counts holds each value for two calls. With ticks 3 and six steps, the
            // weights go 2/3, 2/3, 1/3, 1/3, 0, which reaches the goal. Steps is at least 1
            // whenever _shakeLeft was nonzero.
            int weight = _shakeLeft >> 1, steps = _shakeSteps >> 1;
            short Axis(short goal, short from) => (short)(goal - (short)Math.Clamp(((short)(goal - from) * weight), short.MinValue, short.MaxValue) / steps);
            _shakeNow = new(Axis(_shakeGoal.X, _shakeFrom.X), Axis(_shakeGoal.Y, _shakeFrom.Y), Axis(_shakeGoal.Z, _shakeFrom.Z));
        }
        _shakeCounter++;
        // The counter goes 1, 2, 3, 4…, so the sign runs positive, negative, negative, positive,
        // positive.
        ShakeOffset = (_shakeCounter & 2) != 0 ? new((short)-_shakeNow.X, (short)-_shakeNow.Y, (short)-_shakeNow.Z) : _shakeNow;
        // Shaking ends only after a shake toward zero has finished, so a nonzero goal keeps
        // oscillating.
        if (_shakeNow == default && _shakeLeft == 0) _shaking = false;
    }
    /// <summary>
    /// Multiplies the offset by the transposed rotation, which is the inverse of the view's
    /// rotation, then removes the 4096 scale. The negated result is the view-space shake as a
    /// world-space vector.
    /// </summary>
    public (int X, int Y, int Z) ShakeWorldOffset()
    {
        var view = View();
        var local = ShakeOffset;
        return (-(view.M11 * local.X + view.M21 * local.Y + view.M31 * local.Z) / Entries,
                -(view.M12 * local.X + view.M22 * local.Y + view.M32 * local.Z) / Entries,
                -(view.M13 * local.X + view.M23 * local.Y + view.M33 * local.Z) / Entries);
    }

    /// <summary>
    /// Tracks 0–6 drive TrackValues, and 7 and 8 drive Target and Eye. In use, values 0 and 1 are
    /// headings, 2 and 3 an angle and length for the eye, 4 and 5 a target pull-back and height,
    /// and 6 an eye height.
    /// </summary>
    public const int CameraTracks = 9, TargetTrack = 7, EyeTrack = 8;
    public readonly GearTrack?[] Tracks = new GearTrack[9];
    public readonly short[] TrackValues = new short[7];
    static readonly uint[] ValueAddresses =
        [0x800C_3B90, 0x800C_3BA0, 0x800C_3B94, 0x800C_3B98, 0x800C_3BA4, 0x800C_3BA8, 0x800C_3B9C];
    /// <summary>
    /// A track whose id byte equals this value raises TrackState bits; the 255 set here is the
    /// value StartTracks restores.
    /// </summary>
    public int TrackWait = 255;
    public static uint ValueAddress(int track) => ValueAddresses[track];
    /// <summary>
    /// A slot that is already filled is reused, and the call does nothing when the pool has none to
    /// give. Byte 2's low nibble chooses gear-relative goals, and its bit 0 chooses easing over
    /// linear motion. Offset 0x10 counts updates toward the count at 0x12.
    /// </summary>
    public void SetTrack(GearTrackPool pool, int index, int kind, int id,
        int startX, int startY, int startZ, int goalX, int goalY, int goalZ, int updates)
    {
        if (Locked) return;
        if ((uint)index >= 9) throw new GearProgramException($"Camera track {index} (800b0164): the table 800c3bac holds nine.");
        if ((Tracks[index] ??= pool.Allocate()) is not { } t) return;
        t.Set8(0, 1); t.Set8(1, 0);
        t.Set8(2, kind); t.Set8(3, id);
        t.Set16(4, startX); t.Set16(6, startY); t.Set16(8, startZ);
        t.Set16(0xA, goalX); t.Set16(0xC, goalY); t.Set16(0xE, goalZ);
        t.Set16(0x10, 0); t.Set16(0x12, updates);
    }
    public void ReleaseTracks(GearTrackPool pool)
    {
        for (int i = 0; i < 9; i++) if (Tracks[i] is { } t) pool.Free(t);
        Array.Clear(Tracks);
    }
    /// <summary>
    /// Both headings start at the same value, reduced to 12 bits.
    /// </summary>
    public void StartTracks(GearTrackPool pool, int heading)
    {
        ReleaseTracks(pool);
        if (!Locked) SetMode(4);
        TracksRunning = true;
        TrackWait = 255;
        Array.Clear(TrackValues);
        TrackValues[0] = TrackValues[1] = (short)(heading & 0xFFF);
        TrackCut = 0;
    }
    public void EndTracks(GearTrackPool pool)
    { if (!Locked) SetMode(1); ReleaseTracks(pool); TracksRunning = false; }
    /// <summary>
    /// While nonzero, tracks 7 and 8 restart from this update's computed point instead of moving
    /// from their old start. UpdateTracks clears it.
    /// </summary>
    public int TrackCut;
    public bool TracksRunning;
    public int TrackState;
    /// <summary>
    /// Runs every live track a number of times. TrackState collects bit 1 while a waited-on track
    /// is still moving and bit 2 when one finishes.
    /// </summary>
    public void UpdateTracks(GearTrackPool pool, int updates, int buffer, IGearHost stage, BattleTerrain terrain)
    {
        TrackState = 0;
        for (int u = 0; u < updates; u++)
            for (int i = 0; i < 9; i++) if (Tracks[i] is { } track)
        {
            byte mask = track.U8(2);
            int x, y, z;
            // A kind below 2 treats 0xA as a gear index and 0xC as a height offset. 0xE is a
            // second gear index, and a negative value means none. Other kinds use the three words
            // as a literal goal.
            if ((mask & 15) < 2)
            {
                int eye = track.S16(0xA);
                var gear = stage.Gear(eye);
                if (gear is { } battler)
                {
                    var skeleton = battler.Skeleton;
                    x = skeleton.U16(0, 0x24 + 0x38);
                    y = skeleton.U16(0, 0x24 + 0x3C) - track.U16(0xC);
                    z = skeleton.U16(0, 0x24 + 0x40);
                }
                else
                {
                    var home = stage.Home(eye);
                    x = home.X & 0xFFFF;
                    y = (home.Y & 0xFFFF) - track.U16(0xC);
                    z = home.Z & 0xFFFF;
                }
                int target = track.S16(0xE);
                if (target >= 0)
                {
                    int targetX, targetY, targetZ;
                    if (stage.Gear(target) is { } targetGear)
                    {
                        var skeleton = targetGear.Skeleton;
                        targetX = skeleton.S32(0, 0x24 + 0x38);
                        targetY = skeleton.S32(0, 0x24 + 0x3C);
                        targetZ = skeleton.S32(0, 0x24 + 0x40);
                    }
                    else
                    {
                        var home = stage.Home(target);
                        targetX = home.X & 0xFFFF; targetY = home.Y & 0xFFFF; targetZ = home.Z & 0xFFFF;
                    }
                    // The offset was taken from both ends, so the midpoint carries it once. For
                    // example, Y 100 and 300 with offset 20 average to 180.
                    x = Half((short)x + targetX);
                    y = Half((short)y + targetY - track.S16(0xC));
                    z = Half((short)z + targetZ);
                }
            }
            else { x = track.U16(0xA); y = track.U16(0xC); z = track.U16(0xE); }
            // The target is moved back along heading 1 by value 4, and value 5 is subtracted from
            // its Y.
            if (i == 7)
            {
                y -= (ushort)TrackValues[5];
                x += PsxMath.Round12(-TrackValues[4] * BattlingMath.Sin(TrackValues[1]));
                z += PsxMath.Round12(-TrackValues[4] * BattlingMath.Cos(TrackValues[1]));
            }
            // Value 3 at angle 2 splits into a back distance along heading 0 and a vertical part.
            // The vertical part and value 6 are taken off Y.
            if (i == 8)
            {
                int sideways = PsxMath.Round12(TrackValues[3] * BattlingMath.Sin(TrackValues[2]));
                int distance = -PsxMath.Round12(TrackValues[3] * BattlingMath.Cos(TrackValues[2]));
                x += PsxMath.Round12(distance * BattlingMath.Sin(TrackValues[0]));
                int groundY = y + (-sideways - (ushort)TrackValues[6]);
                y = groundY;
                z += PsxMath.Round12(distance * BattlingMath.Cos(TrackValues[0]));
                var unclamped = new BattlePoint((short)x, (short)y, (short)z);
                // Only X and Z are taken from the pushed point, and Y keeps groundY.
                if (PushOut(ref unclamped, stage)) { x = (ushort)unclamped.X; z = (ushort)unclamped.Z; }
                int ground = GroundAhead(buffer, stage, terrain);
                // A ground height lower than groundY, compared as signed 16-bit values, replaces
                // it. The starting 32000 only clamps a groundY above that.
                if ((short)ground < (short)groundY) y = ground;
            }
            if (TrackCut != 0 && i >= 7) { track.Set16(4, x); track.Set16(6, y); track.Set16(8, z); }
            short updatesLeft = track.S16(0x12);
            // The update count is the divisor below, so a zero count is rejected here.
            if (updatesLeft == 0) throw new GearProgramException($"Camera track {i} has 0 updates (800b026c divides by +12).");
            // Linear motion moves (counter + 1) / updates of the way from the stored start. Start
            // 0, goal 100 and 4 updates give 25 on the first update.
            if ((mask & 1) == 0)
            {
                int counter = (short)(track.U16(0x10) + 1);
                x = track.S16(4) + (((short)x - track.S16(4)) * counter / updatesLeft);
                y = track.S16(6) + (((short)y - track.S16(6)) * counter / updatesLeft);
                z = track.S16(8) + (((short)z - track.S16(8)) * counter / updatesLeft);
            }
            else
            {
                // Easing stores a step of one part in updates of the remaining gap back into the
                // start. Start 0, goal 100 and 4 updates give 25, then 43.
                int stepX = ((short)x - track.S16(4)) / updatesLeft;
                int stepY = ((short)y - track.S16(6)) / updatesLeft;
                int stepZ = ((short)z - track.S16(8)) / updatesLeft;
                x = track.S16(4); y = track.S16(6); z = track.S16(8);
                if ((short)stepX != 0 || (short)stepY != 0 || (short)stepZ != 0)
                {
                    x += stepX; y += stepY; z += stepZ;
                    // Resetting the counter keeps an easing track alive while it still moves. A
                    // track whose steps are all zero has its counter set to the count instead, so
                    // it finishes.
                    track.Set16(0x10, 0);
                }
                else track.Set16(0x10, updatesLeft); // targets are already there: cut
                track.Set16(4, x); track.Set16(6, y); track.Set16(8, z);
            }
            track.Set16(0x10, track.U16(0x10) + 1);
            // Tracks 0–6 are freed when they finish. Tracks 7 and 8 drop back one count, so the
            // next increment holds them at their goal.
            if (track.S16(0x10) < track.S16(0x12)) { if (track.U8(3) == TrackWait) TrackState |= 1; }
            else if (i >= 7) track.Set16(0x10, updatesLeft - 1); // target/eye hold their goal
            else { if (track.U8(3) == TrackWait) TrackState |= 2; pool.Free(track); Tracks[i] = null; }
            if (i < 7) TrackValues[i] = (short)x;
            else if (i == 7) Target = new((short)x, (short)y, (short)z);
            else Eye = new((short)x, (short)y, (short)z);
        }
        TrackCut = 0;
    }
    static int Half(int value) => (short)PsxMath.Half(value);
    /// <summary>
    /// The direction from the point toward Target in X and Z is scaled to length 512, with the +1
    /// guarding against dividing by zero. Each flagged gear whose raised top is not at or above the
    /// point adds its radius plus 128 as a safety ring, centred 1/6 of that direction away from
    /// Target. The point is pushed to the edge of the ring.
    /// </summary>
    bool PushOut(ref BattlePoint point, IGearHost stage)
    {
        short axisX = (short)(Target.X - point.X), axisZ = (short)(Target.Z - point.Z);
        int magnitude = BattlingMath.SquareRoot0(axisX * axisX + axisZ * axisZ) + 1;
        short dirX = (short)((axisX << 9) / magnitude), dirZ = (short)((axisZ << 9) / magnitude);
        int pushed = -1; short settle = 0; int resultX = 0, resultZ = 0;
        for (int driver = 0; driver < 11; driver++)
        {
            var gear = stage.Gear(driver);
            short safety = (short)((gear?.Radius() ?? 0) + 128);
            if (gear == null || gear.U8(52) == 0) continue;
            var skeleton = gear.Skeleton;
            if (skeleton.S32(0, 0x24 + 0x3C) - gear.Height() >= point.Y) continue;
            // After a push, a later gear replaces it only when its ring is larger.
            if (pushed >= 0 && settle >= safety) continue;
            int candX = skeleton.U16(0, 0x24 + 0x38) - dirX / 6;
            int candZ = skeleton.U16(0, 0x24 + 0x40) - dirZ / 6;
            int deltaX = (short)(point.X - candX);
            int deltaZ = (short)(point.Z - candZ);
            int distance = BattlingMath.SquareRoot0(deltaX * deltaX + deltaZ * deltaZ) + 1;
            if (distance >= safety) continue;
            pushed = driver; settle = safety;
            // A point 100 units inside a ring of 200 ends up 100 × 200 / 101, about 198 units out,
            // along the same line.
            resultX = candX + deltaX * safety / distance;
            resultZ = candZ + deltaZ * safety / distance;
        }
        if (pushed < 0) return false;
        point = new((short)resultX, point.Y, (short)resultZ);
        return true;
    }
    /// <summary>
    /// These fields hold the last matched terrain index, its height and the buffer it was sampled
    /// for.
    /// </summary>
    public short GroundHint = -1;
    public short GroundHeight = 32000;
    public short GroundBuffer = -1;
    /// <summary>
    /// Samples a point 512 units from the eye toward the target and returns the terrain height
    /// there. It reuses the cached height when the sample falls outside the arena bounds or the
    /// buffer matches the last call.
    /// </summary>
    int GroundAhead(int buffer, IGearHost stage, BattleTerrain terrain)
    {
        short directionX = (short)(Target.X - Eye.X);
        int verticalDelta = Target.Y - Eye.Y, directionZ = (short)(Target.Z - Eye.Z);
        // Adding 3 before the shift makes the quarter round toward zero: -10 becomes -2 rather
        // than -3.
        int verticalAdjust = (verticalDelta < 0 ? verticalDelta + 3 : verticalDelta) >> 2;
        int magnitude = BattlingMath.SquareRoot0(directionX * directionX + verticalAdjust * verticalAdjust
            + directionZ * directionZ) + 1;
        short sampleX = (short)(Eye.X + (directionX << 9) / magnitude);
        short sampleY = (short)(Eye.Y + (verticalAdjust << 9) / magnitude);
        short sampleZ = (short)(Eye.Z + (directionZ << 9) / magnitude);
        // The flag is true when the sample lies strictly inside the four arena bound words.
        bool outsideArena = (short)stage.ArenaWord(0x34E) < sampleX && sampleX < (short)stage.ArenaWord(0x34C)
            && (short)stage.ArenaWord(0x350) < sampleZ && sampleZ < (short)stage.ArenaWord(0x352);
        if (!outsideArena || (short)buffer == GroundBuffer) return GroundHeight;
        GroundBuffer = (short)buffer;
        // A search near the previous hit comes first, and a full scan runs only if it misses. A
        // negative result keeps the cached height.
        int hit = terrain.Find(sampleX, sampleZ, GroundHint, 5);
        if (hit < 0) hit = terrain.Scan(sampleX, sampleZ);
        if (hit < 0) return GroundHeight;
        GroundHint = (short)hit;
        GroundHeight = (short)terrain.PlaneHeight(hit, sampleX, sampleY, sampleZ);
        return GroundHeight;
    }
}
