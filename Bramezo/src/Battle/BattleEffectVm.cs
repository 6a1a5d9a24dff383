/*
 * Runs the byte-code programs of battle effect tasks, one frame at a time. Start loads a program
 * header into a task. Frame walks the tasks and other kernel objects from the newest serial to the
 * oldest, counts down each task's wait, and lets Step and Execute run instructions until one of
 * them waits or stops. Opcodes below 128 are inline draw-and-hold instructions; the others go
 * through static handler tables filled by the static constructor, and sub-opcodes go through Sub.
 * FrameRun is an iterator, so a handler that calls HoldStep can suspend the frame part-way, and
 * the next Frame call resumes the held steps. After the task pass, watches, pins, arena tint,
 * model matrices and sprite frame composition run, and released tasks are dropped.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

public sealed class BattleEffectVm
{
    /// <summary>
    /// Handlers indexed by opcode byte, used directly when OverlayStep is true and as a fallback by
    /// the kernel-step lookup. A null entry makes Execute throw through Unimplemented; any opcode
    /// below 64 never reaches this table.
    /// </summary>
    private static readonly Handler[] Main = new Handler[256];
    /// <summary>
    /// Handlers used only on the kernel-step path, when KernelHandlerOf decides an opcode needs
    /// different behaviour from the battle handler; the static constructor fills just 0xA4 and
    /// 0xA7.
    /// </summary>
    private static readonly Handler[] KernelOnly = new Handler[256];
    /// <summary>
    /// Sub-opcode handlers, indexed 0..0x6B. Sub rejects 0 and anything above 0x6B before it
    /// indexes this table.
    /// </summary>
    private static readonly SubHandler[] Subs = new SubHandler[108];
    /// <summary>
    /// Returned for opcodes whose kernel handler entry is zero or one specific routine, so the
    /// instruction is skipped by its table length with no effect.
    /// </summary>
    private static readonly Handler NoOperation = (vm, task, at, o) => Exit.Advance;

    public BattleEffectTask CastRequest;
    /// <summary>
    /// Acting task used by Place, SpawnFree, the camera-framing subs and sub 0x47; subs that need
    /// it throw when it is null.
    /// </summary>
    public BattleEffectTask Actor;
    /// <summary>
    /// Bit mask of combatant slots, passed to Host.FrameCamera and Host.AbilityGear alongside the
    /// actor's slot bit.
    /// </summary>
    public int TargetMask;
    public int Spawns;
    public int ControllersStarted;
    /// <summary>
    /// High-water mark of Tasks.Count, updated at the end of each frame.
    /// </summary>
    public int MostTasks;
    public bool SignalRaised;
    /// <summary>
    /// Number of whole frames Frame skips before it starts the next run; set by 0xA7 when the
    /// operand's high bit is on, as (n &amp; 127) + 1.
    /// </summary>
    public int GlobalPause;
    /// <summary>
    /// Extra ticks per frame: countdowns run FrameSkip + 1 times, speeds scale by FrameSkip + 1 and
    /// gravity by its square.
    /// </summary>
    public int FrameSkip;
    public object CommonSounds;
    /// <summary>
    /// Last fade mode chosen by 0xCA; when a fade block's mode byte is zero, the stored mode is
    /// reused, or 1 if none was stored yet.
    /// </summary>
    public int? FaderMode;
    public static Action<string> Trace;
    /// <summary>
    /// Default +130 weight and starting scale. Since the code multiplies by +130 and then shifts
    /// right by 12, 8192 doubles a value and 4096 leaves it unchanged.
    /// </summary>
    public const int BattleScale = 8192;
    /// <summary>
    /// When null, Ground takes the task's own height as its ground and stores triangle -1.
    /// </summary>
    public BattleTerrain Terrain;
    public bool VoiceLoaded;
    /// <summary>
    /// One bit per combatant slot; sub 0x56 plays a voice for a slot only while its bit is clear,
    /// then sets it.
    /// </summary>
    public int VoicedMask;
    public SpriteBank CommonBank;
    public bool Paused;
    /// <summary>
    /// Enumerator of the frame in progress; non-null means the frame is held part-way and the next
    /// Frame call resumes it.
    /// </summary>
    private IEnumerator<bool> _frameRun;
    /// <summary>
    /// Set by HoldStep inside a step; Step then stops and queues its task, and ResumeSteps yields
    /// until the flag stays clear.
    /// </summary>
    private bool _stepHeld;
    /// <summary>
    /// Nesting depth of Step calls; HoldStep only holds the frame when at least one Step is running
    /// inside the task loop.
    /// </summary>
    private int _stepDepth;
    /// <summary>
    /// True only while FrameRun is counting down a task, so a HoldStep outside that window is
    /// counted in WarpOutsideFrame instead.
    /// </summary>
    private bool _inTaskLoop;
    private BattleCamera _camera;
    public BattlingArctangent Arctangent;
    /// <summary>
    /// Receives (x, y, width, height, words) rectangles; FlushQueuedVram, 0xFC, sub 0x54 and
    /// HoldFrame all write through it.
    /// </summary>
    public Action<int, int, int, int, ushort[]> UploadVram;
    public int ModelTexturePage;
    public int ModelTextureMode;
    /// <summary>
    /// Increasing stamp; SetFrame gives it to a task the first time the task's frame is marked
    /// pending, so BuildFrames composes in that order.
    /// </summary>
    private long _buildSequence;
    public Action<int, int, int, int> ClearVram;
    /// <summary>
    /// Button bits; 0x9E waits until bit 256 is set.
    /// </summary>
    public int HeldButtons;
    /// <summary>
    /// The five module constants below are lowercase hex SHA-256 digests; each ported module
    /// routine checks ModuleIdentity against one of them and throws when the loaded bytes differ.
    /// </summary>
    private const string StretchModule = "6b53e33996d44b095b1264a6301956672547550c877a9589b50f05460b8c54ab";
    private const string TrailModule = "f47e5565d4b6159c48bbe1ca09c4c9ca12948d65d1324739f120e5fe4cd80d32";
    private const string WarpModule = "a647bafc3608e0d86dd5f72d6f867aef0e4004bc1f3b2a2079d5392dfce84d01";
    /// <summary>
    /// Non-null while a screen warp holds the frame; Frame throws if resumed then, and HoldFrame
    /// ticks it and clears it when finished.
    /// </summary>
    public BattleScreenWarp ScreenWarp;
    public Func<int, int, int, int, ushort[]> StoreVram;
    public Func<ushort[]> CaptureDisplay;
    /// <summary>
    /// Counts HoldStep calls made outside a step inside the task loop, where no hold is possible.
    /// </summary>
    public int WarpOutsideFrame;
    /// <summary>
    /// Module number asked for by NoteAttach; LoadModule loads it when it differs from
    /// ModuleLoaded.
    /// </summary>
    public int ModuleWanted;
    public int ModuleLoaded;
    public Func<int, byte[]> ModuleFile;
    /// <summary>
    /// Bytes of the loaded module; null when ModuleLoaded is 0, in which case ModuleByte and
    /// ModuleIdentity throw.
    /// </summary>
    private byte[] _module;
    public SpriteBank BoundSet;
    private const string WaveModule = "0d975d1f4e0aea2ebaf942bc66b00670d782ed12b3efec9b2c6b062f63504c05";
    /// <summary>
    /// While true, Add marks each new task as counted and stamps it with the current window; Spawn
    /// clears it temporarily for parents with +176 bit 0x100.
    /// </summary>
    public bool CountTasks;
    public int CountedTasks;
    private int _countWindow;
    /// <summary>
    /// Toggled once per frame by DrawModelMatrices; selects which of a task's two PacketColours
    /// buffers is lit this frame.
    /// </summary>
    public int DrawBuffer;
    /// <summary>
    /// When null, LightPackets leaves model packet colours untouched.
    /// </summary>
    public BattleModelPackets.StaticLights? StaticLights;
    private const string ShatterModule = "8c303aab8a88012d916e8d033f2e4cda36f388ecbb3d684a8d4729c1af3a78a3";
    /// <summary>
    /// Set by a sub-handler that wants to run again: Sub then puts the cursor back on the
    /// instruction and returns Continue, so it re-executes when the wait it set runs out.
    /// </summary>
    private bool _repeat;
    /// <summary>
    /// While set, FrameRun skips tasks whose ticker byte is 0; other tickers still run.
    /// </summary>
    public bool CombatantsFrozen;
    public bool ArenaHidden;
    public bool FaderHeld;
    public bool ResidentPicturesDue;
    public BattleArenaTint ArenaTint;
    public int ArenaTintsEnded;
    /// <summary>
    /// Signals consumed by sub 0x50, one per pass, as a 16-bit count.
    /// </summary>
    public int GearSignals;
    public bool MusicDucked;
    public bool Flag800c492a;
    public BattleEffectTask Task800c3568;
    public Action<int, int> MusicFade;
    /// <summary>
    /// Last serial handed out; NextSerial pre-increments, so the first serial is 1.
    /// </summary>
    private long _serial;
    /// <summary>
    /// Other kernel objects updated in the same pass, interleaved with the tasks by serial;
    /// FrameRun calls it without a null check when PassOrder yields one of its serials.
    /// </summary>
    public IKernelUpdateObjects Objects;
    /// <summary>
    /// Destinations for sub 0x6B, paired by index with GearTextureStores: each moves a 64x256 block
    /// from (store, 256) to its place.
    /// </summary>
    public static readonly (int, int)[] GearTexturePlaces = { (832, 0), (704, 256), (768, 256) };
    public static readonly int[] GearTextureStores = { 640, 576, 512 };

    public IBattleEffectHost Host { get; }
    public readonly List<BattleEffectTask> Tasks = new List<BattleEffectTask>();
    public readonly List<BattleEffectTask> Targets = new List<BattleEffectTask>();
    private readonly List<Watch> _watches = new List<Watch>();
    /// <summary>
    /// Tasks whose step was interrupted by HoldStep, in order, with whether Execute asked to
    /// continue; ResumeSteps re-steps them.
    /// </summary>
    private readonly List<(BattleEffectTask, bool)> _heldSteps = new List<(BattleEffectTask, bool)>();
    /// <summary>
    /// Chooses the battle handler table (true) or the kernel-step lookup (false); it also changes
    /// Draw for 40..7F, scaling in Start and picture origins in AttachSet and StartAnimation.
    /// </summary>
    public bool OverlayStep { get; init; } = true;
    /// <summary>
    /// Gives picture origins to drawing type 14 frames of sets without picture sheets, one slot per
    /// Compose.
    /// </summary>
    public RotatingPictureSlots PictureSlots = new RotatingPictureSlots();
    /// <summary>
    /// VRAM writes queued by SpriteBank.BuildParts; a null Words array means a clear of the
    /// rectangle.
    /// </summary>
    private readonly List<SpriteUpload> _queuedVram = new List<SpriteUpload>();
    public readonly SpriteSetRecord FrameSetRecord = new SpriteSetRecord();
    public readonly SpriteSetRecord CommonSetRecord = new SpriteSetRecord();
    /// <summary>
    /// Started-count per module drawing name, sorted by ordinal string order.
    /// </summary>
    public readonly SortedDictionary<string, int> ModuleKinds = new SortedDictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Decoded TMD objects keyed by bank array reference and offset; 0xF3 removes an entry after it
    /// rescales that model's vertices in place.
    /// </summary>
    private readonly Dictionary<(byte[], int), TmdObject> _tmds = new Dictionary<(byte[], int), TmdObject>();
    private readonly List<Pin> _pins = new List<Pin>();
    public BattleClearColour Clear = BattleClearColour.Arena;
    public BattleClearColour SavedClear = BattleClearColour.Arena;
    public bool GearsDrawn = true;
    /// <summary>
    /// Scratch list reused by PassOrder to collect the serials of the other kernel objects.
    /// </summary>
    private readonly List<long> _otherSerials = new List<long>();

    public BattleEffectVm(IBattleEffectHost host)
    {
        Host = host;
    }

    /// <summary>
    /// Opcodes below 64 are always handled inline by Draw. With a sub-opcode, both the main handler
    /// and a sub handler in 0..0x6B must exist.
    /// </summary>
    public static bool Implemented(int opcode, int sub = -1)
    {
        if (opcode < 64) return true;
        if (sub < 0) return Main[opcode] != null;
        return sub <= 0x6B && Subs[sub] != null && Main[opcode] != null;
    }

    /// <summary>
    /// A later registration for the same opcode replaces the earlier one; the static constructor
    /// relies on its call order.
    /// </summary>
    static void Register(Handler handler, params int[] opcodes)
    {
        foreach (var opcode in opcodes)
        {
            Main[opcode] = handler;
        }
    }

    static void RegisterSub(SubHandler handler, params int[] subs)
    {
        foreach (var sub in subs)
        {
            Subs[sub] = handler;
        }
    }

    /// <summary>
    /// Loads the animation header at header into the task and resets its run state. The header
    /// starts with a little-endian flags word: bits 0-1 give the view-count field, bits 2-7 a
    /// signed gravity, 0x800 keeps velocity, 0x1000 keeps object rotation and 0x2000 keeps scale;
    /// the view table offset sits at header + 4, relative to that position.
    /// </summary>
    public void Start(BattleEffectTask task, byte[] bank, int header)
    {
        task.Code = bank;
        task.Header = header;
        int flags = bank[header] | bank[header + 1] << 8;
        task.Cursor = BattleEffectDecoder.ProgramOf(bank, header);
        // Copies the view-count bits into VmWord bits 20-21, which Direction reads to pick its
        // view layout.
        task.VmWord = task.VmWord & ~0x300000u | (uint)((flags & 3) << 20);
        task.ViewTable = header + 4 + (bank[header + 4] | bank[header + 5] << 8);
        int gravityBits = flags >> 2 & 0x3F;
        // Sign-extends the 6-bit field: 0x3F has bit 0x20 set and becomes -1.
        if ((gravityBits & 0x20) != 0) gravityBits |= -64;
        int gravity = gravityBits << 10;
        // The additions of 4095 and 255 before shifts in this method round negative values toward
        // zero. Example with FrameSkip 0, +130 at 4096, TimeFactor 256 and gravity bits 1: weight
        // >> 12 is 1, time is 256, timeSquared >> 8 is 256, so +28 becomes (1024 * 256) >> 8 =
        // 1024.
        int skip = FrameSkip + 1;
        int weight = skip * skip * task.S16(130);
        if (weight < 0) weight += 4095;
        int time = 65536 / Math.Max(1, task.TimeFactor);
        int scaled = gravity * (weight >> 12);
        int timeSquared = time * time;
        if (timeSquared < 0) timeSquared += 255;
        long product = (long)scaled * (timeSquared >> 8);
        if (product < 0) product += 255;
        task.Set32(28, (int)(product >> 8));
        // Without flag 0x800 the velocities +12, +16, +20 and speed +24 are cleared.
        if ((flags & 0x800) == 0)
        {
            task.Set32(20, 0);
            task.Set32(16, 0);
            task.Set32(12, 0);
            task.Set32(24, 0);
        }
        if (task.HasObject)
        {
            if ((flags & 0x1000) == 0)
            {
                task.SetObject16(0, 0);
                task.SetObject16(2, 0);
                task.SetObject16(4, 0);
                ObjectRotation(task);
            }
            // OverlayStep rebuilds the rotation after any scale reset, because ObjectRotation
            // folds the scale into the matrix.
            if (OverlayStep)
            {
                if ((flags & 0x2000) == 0) SetScale(task, BattleScale);
                ObjectRotation(task);
            }
        }
        // Local stack offset into the record: Record[142 + LocalStack] is the top byte, and pushes
        // move LocalStack down.
        task.LocalStack = 16;
        task.Set16(48, 0);
        // Clears the bounce factor (bits 1-10), draw count (bits 22-27) and state (bits 28-29),
        // then sets state 2 and the view index (bits 11-16) to 63, so the first 10..1F draw wraps
        // it to 0.
        uint word = task.VmWord & ~0x7FEu & ~0xFC00000u & ~0x30000000u;
        task.VmWord = word | 0x20000000u | 0x1F800u;
        // Wait 1 makes the first instruction run on the next Countdown.
        task.Wait = 1;
        // A travelling task's travel record speed, gravity and +12 word are reset with the
        // program.
        if (task.Travel != null && task.Travelling)
        {
            task.SetTravel32(4, 0);
            task.SetTravel32(0, 0);
            task.SetTravel16(12, 0);
        }
    }

    /// <summary>
    /// Starts a new frame run or resumes a held one. A new run first consumes a GlobalPause frame
    /// if any remain. The run finishes when MoveNext returns false; while it returns true the frame
    /// stays held and FrameHeld is true.
    /// </summary>
    public void Frame()
    {
        if (_frameRun == null)
        {
            if (GlobalPause > 0)
            {
                GlobalPause--;
                return;
            }
            _inTaskLoop = false;
            _stepHeld = false;
            _heldSteps.Clear();
            _frameRun = FrameRun().GetEnumerator();
        }
        else if (ScreenWarp != null)
        {
            throw new BattleEffectException("The battle frame is resumed while the screen warp still holds it.");
        }
        if (_frameRun.MoveNext()) return;
        _frameRun.Dispose();
        _frameRun = null;
    }

    public bool FrameHeld => _frameRun != null;

    /// <summary>
    /// Runs passes countdowns of one task; after each one it drains any held steps, yielding true
    /// every time the frame is suspended.
    /// </summary>
    private IEnumerable<bool> Countdowns(BattleEffectTask task, int passes)
    {
        for (int pass = 0; pass < passes; pass++)
        {
            Countdown(task);
            foreach (bool held in ResumeSteps()) yield return held;
        }
    }

    /// <summary>
    /// Each yield suspends the frame until the next Frame call. Then held tasks are re-stepped in
    /// their original order, skipping those whose last instruction ended the step; if one holds
    /// again, the rest are queued after it (Step has already queued that task), and the loop yields
    /// again.
    /// </summary>
    private IEnumerable<bool> ResumeSteps()
    {
        while (_stepHeld)
        {
            yield return true;
            _stepHeld = false;
            var held = _heldSteps.ToArray();
            _heldSteps.Clear();
            for (int i = 0; i < held.Length; i++)
            {
                if (held[i].Item2) Step(held[i].Item1);
                if (_stepHeld)
                {
                    _heldSteps.AddRange(held[(i + 1)..]);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// One frame: tasks and other objects in PassOrder, then the end-of-frame steps. Null task
    /// entries stand for objects updated through Objects. Tasks are skipped while Paused or once
    /// released.
    /// </summary>
    private IEnumerable<bool> FrameRun()
    {
        foreach (var (task, serial) in PassOrder())
        {
            if (task == null)
            {
                Objects.Update(serial);
            }
            else if (!Paused && !task.Released)
            {
                task.Follow?.Invoke(task);
                // Module drawings have no program; the drawing's Tick returning true ends the
                // task.
                if (task.Ticker == BattleEffectTicker.ModuleDrawing)
                {
                    if (task.ModuleDrawing.Tick()) EndTask(task);
                }
                else if ((byte)task.Ticker != 0 || !CombatantsFrozen)
                {
                    _inTaskLoop = true;
                    // Orbit runs one countdown, then places the task on its orbit, and ends once
                    // the cursor goes negative.
                    if (task.Ticker == BattleEffectTicker.Orbit)
                    {
                        foreach (bool held in Orbit(task)) yield return held;
                        _inTaskLoop = false;
                        if (task.Cursor < 0) EndTask(task);
                    }
                    else if ((byte)task.Ticker == 0)
                    {
                        for (int pass = 0; pass < ((task.SpeedWord & 0x40u) != 0 ? 2 : 1); pass++)
                        {
                            foreach (bool held in Countdowns(task, 1)) yield return held;
                            Motion(task, false);
                        }
                        _inTaskLoop = false;
                    }
                    else
                    {
                        for (int pass = 0; pass < 2; pass++)
                        {
                            foreach (bool held in Countdowns(task, FrameSkip + 1)) yield return held;
                            Motion(task, false);
                            if (task.Ticker == BattleEffectTicker.CameraController) Camera.PublishController(task);
                            if (task.Cursor < 0)
                            {
                                EndTask(task);
                                break;
                            }
                            if ((task.SpeedWord & 0x40u) == 0) break;
                        }
                        _inTaskLoop = false;
                    }
                }
            }
        }
        // Watches and pins run after all motion so they see this frame's positions; released tasks
        // are removed before BuildFrames, so their frames are never composed.
        Objects?.EndPass();
        TickWatches();
        TickPins();
        TickArenaTint();
        DrawModelMatrices();
        Tasks.RemoveAll(task => task.Released);
        BuildFrames();
        // On a new task-count maximum, BATTLEFX_TASKS=1 prints each task's name, cursor, wait,
        // frame and two drawing fields.
        if (Tasks.Count > MostTasks)
        {
            MostTasks = Tasks.Count;
            if (Environment.GetEnvironmentVariable("BATTLEFX_TASKS") == "1")
            {
                Console.WriteLine("TASKS " + string.Join(' ', Tasks.Select(t =>
                    $"{t.Name}@{t.Cursor:x}w{t.Wait}f{t.Frame}m{t.U32(60) & 3u}t{t.U32(64) >> 13 & 15u}")));
            }
        }
    }

    /// <summary>
    /// Assigning a camera wires its ReleaseController to Release, so the camera can release
    /// controller tasks itself.
    /// </summary>
    public BattleCamera Camera
    {
        get => _camera;
        set
        {
            _camera = value;
            if (value != null) value.ReleaseController = Release;
        }
    }

    /// <summary>
    /// Without a camera the geometry offset is (160, 164).
    /// </summary>
    public (int, int) GeomOffset
    {
        get
        {
            var camera = _camera;
            if (camera == null) return (160, 164);
            return (camera.GeomOffsetX, camera.GeomOffsetY);
        }
    }

    public void SetGeomOffset(int x, int y)
    {
        var camera = _camera ?? throw new BattleEffectException("SetGeomOffset (8004a12c) needs the battle camera, which owns the geometry offset.");
        camera.GeomOffsetX = x;
        camera.GeomOffsetY = y;
    }

    /// <summary>
    /// Camera controllers are handed back to the camera instead of released. Other tasks are
    /// released; ticker 0 and 1 tasks with SpeedWord bit 32 release their children first.
    /// </summary>
    private void EndTask(BattleEffectTask task)
    {
        if (task.Ticker == BattleEffectTicker.CameraController && _camera != null)
        {
            _camera.EndController(task);
            return;
        }
        if ((byte)task.Ticker <= 1 && (task.SpeedWord & 32u) != 0) ReleaseChildren(task);
        Release(task);
    }

    /// <summary>
    /// Marks the task released without removing it from Tasks; FrameRun removes released tasks at
    /// the end of its frame. A second call does nothing. Bit 32 releases children; +176 bit 0x800,
    /// set by Spawn on every parent, also detaches the remaining children by clearing their Parent.
    /// </summary>
    public void Release(BattleEffectTask task)
    {
        if (task.Released) return;
        if ((task.SpeedWord & 32u) != 0) ReleaseChildren(task);
        if ((task.U32(176) & 0x800u) != 0)
        {
            foreach (var other in Tasks)
            {
                if (ReferenceEquals(other.Parent, task)) other.Parent = null;
            }
            task.Children.Clear();
        }
        task.Released = true;
        task.Cursor = -1;
        task.Parent?.Children.Remove(task);
        Uncount(task);
        Host.Released(task);
    }

    /// <summary>
    /// Returns a 12-bit angle (masked to 0..4095) from the first point toward the second;
    /// coordinates are truncated to 16 bits and the arctangent is negated to match the heading
    /// convention.
    /// </summary>
    public int Angle(int fromX, int fromZ, int toX, int toZ)
    {
        var atan = Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c) to face a point.");
        return -atan.Atan2((short)toZ - (short)fromZ, (short)toX - (short)fromX) & 4095;
    }

    /// <summary>
    /// Writes the heading at +50 and recomputes the velocity from it.
    /// </summary>
    public void SetHeading(BattleEffectTask task, int heading)
    {
        task.Set16(50, heading);
        Velocity(task);
    }

    /// <summary>
    /// Stores the facing at +128, selects the view table and mirroring for it, and keeps the drawn
    /// frame in step. The view count in VmWord bits 20-21 picks the layout: 0 is one view mirrored
    /// for half the circle, 1 is four quarters with the last mirrored from view 1, 2 is eight
    /// 512-unit sectors with views 5-7 mirrored.
    /// </summary>
    public void Direction(BattleEffectTask task, int heading)
    {
        task.Set16(128, heading);
        // Provisional mirror bit; the switch below overwrites it, so it only remains when the task
        // has no animations or no header.
        task.SpeedWord = (heading + 1024 & 1) != 0 ? task.SpeedWord | 4u : task.SpeedWord & ~4u;
        if (task.Animations == null || task.Header < 0) return;
        int oldView = (int)(task.VmWord >> 17 & 7);
        int views = (int)(task.VmWord >> 20 & 3);
        int header = task.Header;
        int Table(int index) =>
            header + index * 2 + 4 + (task.Code[header + index * 2 + 4] | task.Code[header + index * 2 + 5] << 8);
        int view;
        bool mirrored;
        switch (views)
        {
            case 0:
                mirrored = (heading + 1024 & 4095) > 2048;
                view = 0;
                task.ViewTable = Table(0);
                break;
            case 1:
                // Example: heading 0 gives (0 + 1536) >> 10 = 1, view 1; heading 2048 gives 3584
                // >> 10 = 3, the mirrored view that reuses table 1.
                view = (short)heading + 1536 >> 10 & 3;
                if (view < 3)
                {
                    mirrored = false;
                    task.ViewTable = Table(view);
                }
                else
                {
                    mirrored = true;
                    task.ViewTable = Table(1);
                }
                break;
            case 2:
                view = (short)heading + 1280 >> 9 & 7;
                if (view < 5)
                {
                    mirrored = false;
                    task.ViewTable = Table(view);
                }
                else
                {
                    // Maps views 5, 6, 7 to 3, 2, 1: (5-5)^3 = 3, (6-5)^3 = 2, (7-5)^3 = 1.
                    view = view - 5 ^ 3;
                    mirrored = true;
                    task.ViewTable = Table(view);
                }
                break;
            default:
                return;
        }
        task.SpeedWord = mirrored ? task.SpeedWord | 4u : task.SpeedWord & ~4u;
        task.VmWord = task.VmWord & ~0xE0000u | (uint)((view & 7) << 17);
        // On a view change the program is replayed from its start up to the current cursor and
        // draw count, so the frame shown matches the same point of the new view's table; the wait
        // is restored afterwards.
        if (oldView != (view & 7))
        {
            int wait = task.Wait;
            int cursor = task.Cursor;
            int draws = (int)(task.VmWord >> 22 & 63);
            task.VmWord = (task.VmWord | 0x1F800u) & ~0xFC00000u;
            task.Cursor = BattleEffectDecoder.ProgramOf(task.Code, header);
            Replay(task, cursor, draws);
            task.Wait = wait;
        }
        // Look bit 3 is the XOR of the flip bit (SpeedWord bit 3) and the mirror bit (SpeedWord
        // bit 2).
        uint look = task.U32(60) & ~8u;
        look |= ((task.SpeedWord >> 3 ^ task.SpeedWord >> 2) & 1u) << 3;
        task.Set32(60, look);
        Host.Drew(task);
    }

    /// <summary>
    /// Re-executes only the instructions that change frame, view or wait, from the program start
    /// until the cursor reaches target with the same draw count. Other opcodes are skipped by their
    /// table length, 0xE2 calls are followed and pushed like execution, and 100000 steps without
    /// arriving throws.
    /// </summary>
    private void Replay(BattleEffectTask task, int target, int draws)
    {
        int? duration = null;
        for (int step = 0; step < 100000; step++)
        {
            int at = task.Cursor;
            if (at == target && (int)(task.VmWord >> 22 & 63u) == draws) return;
            if ((uint)at >= (uint)task.Code.Length)
            {
                throw new BattleEffectException($"Battle sprite {task.Name}: the view replay (80022660) ran past its program (0x{at:x} of 0x{task.Code.Length:x}) looking for instruction 0x{target:x} with {draws} draws (now {task.VmWord >> 22 & 63u}).");
            }
            int op = task.Code[at];
            if (op < 128)
            {
                task.Cursor = at + 1;
                if (op < 16)
                {
                    SetFrame(task, task.Frame + 1);
                }
                else if (op < 32)
                {
                    uint viewWord = task.VmWord;
                    int index = (int)(viewWord >> 11) + 1 & 63;
                    task.VmWord = viewWord & ~0x1F800u | (uint)(index << 11);
                    ViewFrame(task);
                }
                else if (op < 48)
                {
                    SetFrame(task, task.Frame - 1);
                }
                // Opcodes 00..3F set the duration to the low nibble plus one; 40..7F reuse the
                // last duration, and none is added before the first.
                if (op < 64) duration = (op & 15) + 1;
                uint word = task.VmWord;
                int count = (int)(word >> 22) + 1 & 63;
                word = word & ~0xFC00000u | (uint)(count << 22);
                if (duration is int ticks) task.Wait += ticks;
                // Saturates the draw count: 63 plus one wraps to 0 and is pinned back to 63.
                if (count == 0) word = word & ~0xFC00000u | 0xFC00000u;
                task.VmWord = word;
            }
            else
            {
                switch (op)
                {
                    case 0x80:
                    case 0x81:
                    case 0x82:
                        // End-of-program opcodes stop the replay wherever it is.
                        return;
                    case 0x86:
                    case 0x87:
                    case 0x97:
                        // Wait opcodes end the replay when they are the target instruction.
                        if (at == target) return;
                        break;
                    case 0xB3:
                        task.VmWord = task.VmWord & ~0x1F800u | (uint)(((sbyte)task.Code[at + 1] & 63) << 11);
                        break;
                    case 0xBE:
                        int frameWord = S16(task.Code, at + 1);
                        uint speed = task.SpeedWord & ~8u | (uint)(frameWord >> 6 & 8);
                        task.SpeedWord = speed;
                        task.Set32(60, task.U32(60) & ~8u | ((speed >> 3 ^ speed >> 2) & 1u) << 3);
                        if (task.Frame != (frameWord & 511)) SetFrame(task, frameWord & 511);
                        task.Wait = task.Wait + 1 + (frameWord >> 11 & 15);
                        break;
                    case 0xE2:
                        int back = at + 3;
                        int slot = task.LocalStack - 3;
                        task.LocalStack = slot;
                        if (142 + (sbyte)task.LocalStack < 0 || 144 + (sbyte)task.LocalStack >= task.Record.Length)
                        {
                            throw new BattleEffectException($"Battle sprite {task.Name}: the view replay (80022660) pushed past the task record (stack byte {task.LocalStack}, call at 0x{at:x}) looking for instruction 0x{target:x} with {draws} draws (now {task.VmWord >> 22 & 63u}).");
                        }
                        task.Record[142 + slot] = (byte)back;
                        task.Record[143 + slot] = (byte)(back >> 8);
                        task.Record[144 + slot] = (byte)(back >> 16);
                        task.Cursor = at + S16(task.Code, at + 1);
                        continue;
                }
                task.Cursor = at + BattleEffectOpcodes.TableLength(op);
            }
        }
        throw new BattleEffectException($"Battle sprite {task.Name}: the view replay (80022660) did not reach its instruction 0x{target:x}.");
    }

    /// <summary>
    /// Ticks a snapshot of the watches so a watch's callback may add or end others; returns how
    /// many ended this frame.
    /// </summary>
    public int TickWatches()
    {
        int ended = 0;
        foreach (var watch in _watches.ToArray())
        {
            if (watch.Tick(this))
            {
                _watches.Remove(watch);
                ended++;
            }
        }
        return ended;
    }

    public int Watching => _watches.Count;

    /// <summary>
    /// A wait of 0 means the task is idle and not counting; only the tick that brings a positive
    /// wait to 0 runs Step.
    /// </summary>
    public void Countdown(BattleEffectTask task)
    {
        if (task.Cursor < 0) return;
        int wait = task.Wait;
        if (wait == 0) return;
        task.Wait = wait - 1;
        if (task.Wait == 0) Step(task);
    }

    /// <summary>
    /// +58 is a factor where 1024 is 1.0 and 0 means no scaling. Example: value 100 with +58 at 512
    /// gives 51200 &gt;&gt; 10 = 50.
    /// </summary>
    internal static int MotionScale(BattleEffectTask task, int value)
    {
        int scale = task.U16(58);
        if (scale == 0) return value;
        int product = value * scale;
        if (product < 0) product += 1023;
        return product >> 10;
    }

    /// <summary>
    /// Positions +0, +4, +8 and velocities +12, +16, +20 are 16.16 values, with gravity at +28.
    /// Velocities are shifted right by 4 before MotionScale and back after, keeping the product
    /// within 32 bits at the cost of the low 4 bits.
    /// </summary>
    public void Motion(BattleEffectTask task, bool verticalOnly = false)
    {
        if (!verticalOnly)
        {
            task.Set32(0, task.S32(0) + (MotionScale(task, task.S32(12) >> 4) << 4));
            task.Set32(8, task.S32(8) + (MotionScale(task, task.S32(20) >> 4) << 4));
        }
        int vy = task.S32(16);
        int gravity = task.S32(28);
        // +60 bit 0x4000000 is free flight: the vertical move ignores the ground.
        if ((task.U32(60) & 0x4000000u) != 0)
        {
            task.Set32(4, task.S32(4) + (MotionScale(task, vy >> 4) << 4));
            task.Set32(16, vy + gravity);
            return;
        }
        Ground(task);
        int ground = task.S16(132);
        // Falling with downward gravity: stops on the ground, otherwise lands and bounces. The
        // bounce is -vy times the VmWord bits 1-10 factor over 256; example vy 0x40000 with factor
        // 128 gives -0x20000, and a bounce smaller than gravity leaves vertical velocity 0.
        if (vy > 0 && gravity > 0)
        {
            if (task.S16(6) == ground) return;
            int y = task.S32(4) + (MotionScale(task, vy >> 4) << 4);
            task.Set32(4, y);
            if (y >> 16 < ground)
            {
                task.Set32(16, vy + gravity);
                return;
            }
            int bounce = -vy * (int)(task.VmWord >> 1 & 1023);
            if (bounce < 0) bounce += 255;
            bounce >>= 8;
            task.Set32(4, ground << 16);
            task.Set32(16, Math.Abs(bounce) < Math.Abs(gravity) ? 0 : bounce);
            return;
        }
        // Rising or with non-positive gravity, the task still cannot go below the ground height.
        int next = task.S32(4) + (MotionScale(task, vy >> 4) << 4);
        task.Set32(4, next);
        if (next >> 16 >= ground) task.Set32(4, ground << 16);
        task.Set32(16, vy + gravity);
    }

    /// <summary>
    /// Finds the ground height under the task's integer position; the triangle index at +120 is
    /// passed back in as a hint and updated.
    /// </summary>
    public void Ground(BattleEffectTask task)
    {
        if (Terrain == null)
        {
            task.Set32(120, -1);
            task.Set16(132, task.S16(6));
            return;
        }
        var (triangle, height) = Terrain.Ground(task.S16(2), task.S16(6), task.S16(10), task.S32(120));
        task.Set32(120, triangle);
        task.Set16(132, height);
    }

    /// <summary>
    /// Distance from the integer position (+2, +6, +10) to the destination (+160, +162, +164); each
    /// difference is wrapped to 16 bits.
    /// </summary>
    public static int Distance(BattleEffectTask task)
    {
        int dx = (short)(task.S16(160) - task.S16(2));
        int dy = (short)(task.S16(162) - task.S16(6));
        int dz = (short)(task.S16(164) - task.S16(10));
        return BattlingMath.SquareRoot0(dx * dx + dy * dy + dz * dz);
    }

    public static void SetDestination(BattleEffectTask task, int x, int y, int z)
    {
        task.Set16(160, x);
        task.Set16(162, y);
        task.Set16(164, z);
    }

    /// <summary>
    /// Watches the distance to the destination until it grows or falls below threshold, then calls
    /// arrived. It also sets SpeedWord bit 32, so ending the task releases its children.
    /// </summary>
    public void WatchDistance(BattleEffectTask task, int threshold, Action<BattleEffectTask> arrived, int? previous = null)
    {
        _watches.Add(new Watch(task, previous ?? Distance(task), threshold, -1, task.Animation, arrived));
        task.SpeedWord |= 32u;
    }

    /// <summary>
    /// Like WatchDistance but without a callback: on arrival the watch jumps the program to target;
    /// it also ends when the task's wait runs out or its animation changes.
    /// </summary>
    public void WatchApproach(BattleEffectTask task, int radius, int target, int? previous = null, int? animation = null)
    {
        _watches.Add(new Watch(task, previous ?? Distance(task), radius, target, animation ?? task.Animation, null));
        task.SpeedWord |= 32u;
    }

    /// <summary>
    /// Runs instructions until a wait is set, the program ends, an instruction stops the step, or
    /// HoldStep holds it, in which case the task is queued with whether it should go on. 100000
    /// instructions without any of these throws.
    /// </summary>
    public void Step(BattleEffectTask task)
    {
        _stepDepth++;
        try
        {
            for (int i = 0; i < 100000; i++)
            {
                if (task.Wait != 0 || task.Cursor < 0) return;
                bool more = Execute(task);
                if (_stepHeld)
                {
                    _heldSteps.Add((task, more));
                    return;
                }
                if (!more) return;
            }
        }
        finally
        {
            _stepDepth--;
        }
        throw new BattleEffectException($"Battle effect task {task.Name}: 100000 instructions without a wait at bank offset 0x{task.Cursor:x}.");
    }

    public int? KernelStepCallerDuration { get; init; }

    /// <summary>
    /// Executes one instruction. Opcodes below 128 are draws and always end the step. Advance moves
    /// the cursor by the opcode's table length, Continue keeps the cursor the handler set, and Stop
    /// ends the step.
    /// </summary>
    public bool Execute(BattleEffectTask task)
    {
        int at = task.Cursor;
        int op = task.Code[at];
        if (op < 128)
        {
            Draw(task, op);
            return false;
        }
        Handler handler = OverlayStep ? Main[op] : KernelStepHandler(op);
        if (handler == null) throw Unimplemented(task, at, op, -1);
        switch (handler(this, task, at, new Operands(task.Code, at + 1)))
        {
            case Exit.Advance:
                task.Cursor += BattleEffectOpcodes.TableLength(op);
                return true;
            case Exit.Continue:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// On the kernel-step path, opcodes marked inline use the battle handler; the rest go through
    /// KernelHandlerOf.
    /// </summary>
    private static Handler KernelStepHandler(int op)
    {
        if (!BattleEffectOpcodes.KernelStepInline(op)) return KernelHandlerOf(op);
        return Main[op];
    }

    /// <summary>
    /// Zero or one specific kernel entry becomes a no-op; opcodes whose battle handler is not the
    /// shared kernel routine need their own KernelOnly entry, which may be null; the rest reuse the
    /// battle handler.
    /// </summary>
    private static Handler KernelHandlerOf(int op)
    {
        uint kernel = BattleEffectOpcodes.KernelHandler(op);
        if (kernel == 0 || kernel == 0x80021AB8u) return NoOperation;
        if (BattleEffectOpcodes.BattleHandler(op) != 0x800C1FE4u) return KernelOnly[op];
        return Main[op];
    }

    public static bool KernelStepImplemented(int op) =>
        op < 64 || op >= 128 && KernelStepHandler(op) != null;

    /// <summary>
    /// Advances a task by one frame outside FrameRun: FrameSkip + 1 countdowns, with no motion.
    /// </summary>
    public void Tick(BattleEffectTask task)
    {
        for (int i = 0; i <= FrameSkip; i++) Countdown(task);
    }

    /// <summary>
    /// Builds the error for a missing handler, with the operand bytes in hex and the handler
    /// entries the opcode tables give; BATTLEFX_DUMP names a file that receives the whole bank.
    /// </summary>
    internal BattleEffectException Unimplemented(BattleEffectTask task, int at, int op, int sub)
    {
        int length = Math.Min(BattleEffectOpcodes.Length(op), task.Code.Length - at);
        string operands = Convert.ToHexString(task.Code, at + 1, Math.Max(0, length - 1)).ToLowerInvariant();
        string handler = sub >= 0
            ? $"sub {sub:x2} handler {BattleEffectOpcodes.SubHandler(sub):x8}"
            : !OverlayStep
                ? $"kernel step 800248d4 -> 8001fbe4 handler {BattleEffectOpcodes.KernelHandler(op):x8}"
                : $"handler {BattleEffectOpcodes.BattleHandler(op):x8}" +
                  (BattleEffectOpcodes.KernelHandler(op) != 0 && BattleEffectOpcodes.BattleHandler(op) == 0x800C1FE4u
                      ? $" -> kernel {BattleEffectOpcodes.KernelHandler(op):x8}"
                      : "");
        string dump = Environment.GetEnvironmentVariable("BATTLEFX_DUMP");
        if (dump != null) File.WriteAllBytes(dump, task.Code);
        return new BattleEffectException($"{(OverlayStep ? "Battle effect interpreter" : "Sprite program interpreter")}: opcode {op:x2}{(sub >= 0 ? $" {sub:x2}" : "")} ({handler}) not implemented; operands {operands}; task {task.Name} at bank offset 0x{at:x}.");
    }

    /// <summary>
    /// Draw instructions: 00..0F show the next frame, 10..1F the next view table entry, 20..2F the
    /// previous frame, 30..3F keep the frame; each holds for its low nibble plus one ticks. 40..7F
    /// are only valid on the kernel path and hold for KernelStepCallerDuration.
    /// </summary>
    private void Draw(BattleEffectTask task, int op)
    {
        task.Cursor++;
        if (op >= 64)
        {
            if (OverlayStep || KernelStepCallerDuration is not int duration)
            {
                throw new BattleEffectException($"Battle effect opcode {op:x2} at bank offset 0x{task.Cursor - 1:x} (task {task.Name}): 800c11cc leaves the duration register unset for 40..7f.");
            }
            Hold(task, duration);
            return;
        }
        if (op < 16)
        {
            SetFrame(task, task.Frame + 1);
        }
        else if (op < 32)
        {
            uint word = task.VmWord;
            int index = (int)(word >> 11) + 1 & 63;
            task.VmWord = word & ~0x1F800u | (uint)(index << 11);
            ViewFrame(task);
        }
        else if (op < 48)
        {
            SetFrame(task, task.Frame - 1);
        }
        Hold(task, (op & 15) + 1);
    }

    /// <summary>
    /// Scales ticks by TimeFactor / 256 with a minimum of 1; example 3 ticks at TimeFactor 128
    /// gives 384 &gt;&gt; 8 = 1. It also counts the draw in VmWord bits 22-27, saturating at 63.
    /// </summary>
    internal static void Hold(BattleEffectTask task, int ticks)
    {
        int wait = ticks * task.TimeFactor;
        if (wait < 0) wait += 255;
        wait >>= 8;
        if (wait == 0) wait = 1;
        uint word = task.VmWord;
        int count = (int)(word >> 22) + 1 & 63;
        word = word & ~0xFC00000u | (uint)(count << 22);
        task.Wait += wait;
        if (count == 0) word = word & ~0xFC00000u | 0xFC00000u;
        task.VmWord = word;
    }

    /// <summary>
    /// Only mode 1 tasks (+60 bits 0-1) keep a frame; others get frame 0. Marks the frame pending
    /// (+64 bit 0x20000), stamping BuildOrder only on the first mark, and clears +64 bit 0x100000.
    /// </summary>
    internal void SetFrame(BattleEffectTask task, int frame)
    {
        if ((task.U32(60) & 3u) != 1u)
        {
            task.Frame = 0;
            return;
        }
        if ((task.U32(64) & 0x20000u) == 0) task.BuildOrder = ++_buildSequence;
        task.Set32(64, task.U32(64) & ~0x100000u | 0x20000u);
        task.Frame = frame;
        Host.Drew(task);
    }

    public int FrameBuilds { get; private set; }

    public int FrameVramWrites { get; private set; }

    /// <summary>
    /// Counts every queued rectangle, uploads those with words and clears those without, then
    /// empties the queue.
    /// </summary>
    private void FlushQueuedVram()
    {
        foreach (var upload in _queuedVram)
        {
            FrameVramWrites++;
            ushort[] words = upload.Words;
            if (words != null) UploadVram?.Invoke(upload.X, upload.Y, upload.Width, upload.Height, words);
            else ClearVram?.Invoke(upload.X, upload.Y, upload.Width, upload.Height);
        }
        _queuedVram.Clear();
    }

    /// <summary>
    /// Flushes earlier uploads first, then composes every pending task in the order its frame was
    /// first marked; the snapshot keeps composition off the live query.
    /// </summary>
    private void BuildFrames()
    {
        FlushQueuedVram();
        foreach (var task in Tasks.Where(t => (t.U32(64) & 0x20000u) != 0).OrderBy(t => t.BuildOrder).ToArray())
        {
            Compose(task);
        }
    }

    /// <summary>
    /// Composes one pending task now and flushes only the uploads it queued, outside the
    /// end-of-frame pass.
    /// </summary>
    public void BuildFrame(BattleEffectTask task)
    {
        if ((task.U32(64) & 0x20000u) == 0) return;
        Compose(task);
        FlushQueuedVram();
    }

    /// <summary>
    /// Builds a task's sprite parts for its frame. It clears the pending bit; frame 0 or a
    /// non-mode-1 task clears the part count in +64 bits 2-7 and stops. Frames above the count in
    /// the low 9 bits of the set's first frame table word are not built.
    /// </summary>
    private void Compose(BattleEffectTask task)
    {
        uint drawing = task.U32(64) & ~0x20000u;
        int frame = task.Frame;
        if (frame == 0 || (task.U32(60) & 3u) != 1u)
        {
            task.Set32(64, drawing & ~0xFCu);
            return;
        }
        task.Set32(64, drawing & ~0x80000u);
        SpriteBank set = task.FrameSet;
        if (set == null) return;
        Dictionary<int, (int, int)> pages = null;
        if (task.Travelling)
        {
            var extra = task.Pages;
            if (extra != null)
            {
                pages = new Dictionary<int, (int, int)> { [0] = task.Place.Origin };
                for (int i = 0; i < extra.Length; i++) pages[i + 1] = extra[i];
            }
        }
        uint look = task.U32(60);
        // +60 bit 0x40000000, set by AttachSet when the set changes, asks BuildParts to reload
        // pictures once; it is cleared here.
        bool reload = frame <= set.FrameCount && (look & 0x40000000u) != 0;
        if (frame > (set.U16(set.FrameTable) & 511)) return;
        if ((look & 0x40000000u) != 0) task.Set32(60, look & ~0x40000000u);
        SpriteSetRecord place = task.Place;
        var origin = place.Origin;
        // Drawing type 14 with a set that does not use picture sheets takes its picture origin
        // from the next rotating slot; frame 0, the empty frame, has no header to read.
        if ((drawing >> 13 & 15u) == 14u && !set.SheetPictures && frame != 0 && frame <= (set.U16(set.FrameTable) & 511))
        {
            origin = PictureSlots.Take(set.U8(set.FrameTable + set.U16(set.FrameTable + frame * 2) + 4));
        }
        int parts = set.BuildParts(frame, task.Parts, new SpritePlace(origin, place.Clut), task.U8(60) >> 5,
            task.U32(40), task.S16(44), reload, (int)(look >> 20) & 15, pages, _queuedVram,
            out int top, out int bottom, task.MakeSubgroupTable);
        // Top and bottom extents stored at +54 and +56 are read by Raised.
        task.Set16(54, top);
        task.Set16(56, bottom);
        task.PartsBuilt = true;
        task.PartsRevision++;
        // The part count is stored in +64 bits 2-7.
        task.Set32(64, task.U32(64) & ~0xFCu | (uint)((parts & 63) << 2));
        FrameBuilds++;
    }

    /// <summary>
    /// Reads the view table entry at the VmWord bits 11-16 index: the low 9 bits are the frame, bit
    /// 512 is the flip, which also updates look bit 3.
    /// </summary>
    internal void ViewFrame(BattleEffectTask task)
    {
        int index = (int)(task.VmWord >> 11) & 63;
        int entry = task.Code[task.ViewTable + index * 2] | task.Code[task.ViewTable + index * 2 + 1] << 8;
        uint speed = (entry & 512) != 0 ? task.SpeedWord | 8u : task.SpeedWord & ~8u;
        task.SpeedWord = speed;
        uint look = task.U32(60) & ~8u;
        look |= ((speed >> 3 ^ speed >> 2) & 1u) << 3;
        task.Set32(60, look);
        SetFrame(task, entry & 511);
    }

    internal static int S16(byte[] code, int at) => (short)(code[at] | code[at + 1] << 8);

    /// <summary>
    /// Resolves a local. With bit 7 set it is a byte of the program at Window plus the low 7 bits;
    /// otherwise a record byte at 142 + LocalStack + the signed selector, which must lie in 0..179.
    /// Example: LocalStack 16, selector 0xFE gives 156.
    /// </summary>
    internal static (bool, int) Local(BattleEffectTask task, int selector)
    {
        if ((selector & 128) != 0) return (false, task.Window + (selector & 127));
        int at = 142 + task.LocalStack + (sbyte)selector;
        if (at < 0 || at >= 180)
        {
            throw new BattleEffectException($"Battle effect task {task.Name}: local {selector:x2} with stack byte {task.LocalStack} lies outside the task record.");
        }
        return (true, at);
    }

    internal static void WriteLocal(BattleEffectTask task, (bool, int) at, int value)
    {
        if (at.Item1)
        {
            task.Record[at.Item2] = (byte)value;
            return;
        }
        task.Code[at.Item2] = (byte)value;
    }

    internal static byte ReadLocal(BattleEffectTask task, (bool, int) at) =>
        at.Item1 ? task.Record[at.Item2] : task.Code[at.Item2];

    /// <summary>
    /// Writes a 3-bit blend level into +60 bits 5-7 and mirrors whether it is non-zero in +43 bit
    /// 2. For drawing types 8 and 9 the level is lowered by one (3 becomes 2) and false is
    /// returned, so callers skip ApplyLook and Host.Drew.
    /// </summary>
    public static bool Blend(BattleEffectTask task, int n)
    {
        n &= 7;
        uint look = task.U32(60) & ~0xE0u | (uint)(n << 5);
        task.Set32(60, look);
        task.Set8(43, n != 0 ? task.U8(43) | 2 : task.U8(43) & 253);
        int type = (int)(task.U32(64) >> 13 & 15);
        if (type != 8 && type != 9) return true;
        int level = (int)(look >> 5 & 7);
        if (level != 0) task.Set32(60, look & ~0xE0u | (uint)((level - 1 & 7) << 5));
        return false;
    }

    /// <summary>
    /// Fills the handler tables; the inline registrations that follow the grouped calls replace any
    /// entry they share with them.
    /// </summary>
    static BattleEffectVm()
    {
        RegisterAimAndPins();
        RegisterFacingAndMotion();
        RegisterModules();
        RegisterShatter();
        RegisterRibbon();
        RegisterAbilitySubs();
        RegisterLateOpcodes();
        RegisterVramSubs();

        Register((vm, task, at, o) =>
        {
            // End of program: a task with a Cycle callback hands control to it; otherwise a
            // non-negative +176 byte restarts that animation. The state bits 28-29 are cleared
            // either way.
            task.VmWord &= ~0x30000000u;
            if (task.Cycle != null)
            {
                task.Cycle(task);
                return Exit.Stop;
            }
            if (task.S8(176) >= 0) vm.StartAnimation(task, task.S8(176));
            task.VmWord &= ~0x30000000u;
            return Exit.Stop;
        }, 0x80);

        Register((vm, task, at, o) =>
        {
            // Animation 63 treats this like 0x80; otherwise the task stops in state 1 with its
            // wait cleared.
            if (task.Animation == 63) return Main[0x80](vm, task, at, o);
            task.Wait = 0;
            task.Cycle?.Invoke(task);
            task.VmWord = task.VmWord & ~0x30000000u | 0x10000000u;
            return Exit.Stop;
        }, 0x81);

        Register((vm, task, at, o) =>
        {
            // Restarts the current animation, keeping vertical velocity +16, and runs the new
            // program at once through a nested Step.
            task.Cycle?.Invoke(task);
            int height = task.S32(0x10);
            vm.StartAnimation(task, task.Animation);
            task.Set32(0x10, height);
            task.Wait = 0;

            vm.Step(task);
            return Exit.Stop;
        }, 0x82);

        Register((vm, task, at, o) =>
        {
            // Return: pops the 3-byte little-endian address pushed by 0xE2 and raises LocalStack
            // by 3.
            int slot = task.LocalStack;
            int target = task.Record[0x8E + slot] |
                         (task.Record[0x8F + slot] << 8) |
                         (task.Record[0x90 + slot] << 16);
            task.LocalStack = slot + 3;
            task.Cursor = target;
            return Exit.Continue;
        }, 0x85);

        Register((vm, task, at, o) =>
        {
            // Waits a tick at a time until vertical velocity is no longer negative.
            if (task.S32(0x10) >= 0) return Exit.Advance;
            task.Wait = 1;
            return Exit.Stop;
        }, 0x86);

        Register((vm, task, at, o) =>
        {
            // Waits until the task is at or below its ground height +132.
            if (task.S16(6) >= task.S16(132)) return Exit.Advance;
            task.Wait = 1;
            return Exit.Stop;
        }, 0x87);

        Register((vm, task, at, o) =>
        {
            // Ending the program: the negative cursor makes FrameRun end the task.
            task.Cursor = -1;
            return Exit.Stop;
        }, 0x8E);

        Register((vm, task, at, o) =>
        {
            vm.SignalRaised = true;
            task.Cursor = -1;
            task.VmWord &= ~0x30000000u;
            return Exit.Stop;
        }, 0x8F);

        Register((vm, task, at, o) =>
        {
            // Jumps are relative to the instruction's own first byte.
            task.Cursor = at + o.S16(0);
            return Exit.Continue;
        }, 0xE1);

        Register((vm, task, at, o) =>
        {
            task.Cursor = at + o.S16(0);
            task.Cycle?.Invoke(task);
            return Exit.Continue;
        }, 0xD4);

        Register((vm, task, at, o) =>
        {
            // Call: pushes the address after the 3-byte instruction as three bytes below the stack
            // top, then jumps.
            int back = at + 3;
            int slot = task.LocalStack - 3;
            task.LocalStack = slot;
            task.Record[142 + slot] = (byte)back;
            task.Record[143 + slot] = (byte)(back >> 8);
            task.Record[144 + slot] = (byte)(back >> 16);
            task.Cursor = at + o.S16(0);
            return Exit.Continue;
        }, 0xE2);

        Register((vm, task, at, o) =>
        {
            // Loop on the byte at the stack top: zero pops it and falls through; otherwise it is
            // decremented and the jump taken. A count of 2 jumps twice and falls through the third
            // time.
            int slot = task.LocalStack;
            int count = task.Record[142 + slot];
            task.LocalStack = slot + 1;
            if (count == 0) return Exit.Advance;
            task.LocalStack = slot;
            task.Record[142 + slot] = (byte)(count - 1);
            task.Cursor = at + o.S16(0);
            return Exit.Continue;
        }, 0xE4);

        Register((vm, task, at, o) =>
        {
            // Jumps when the local is non-zero.
            if (ReadLocal(task, Local(task, o[0])) == 0) return Exit.Advance;
            task.Cursor = at + o.S16(1);
            return Exit.Continue;
        }, 0xFA);

        Register((vm, task, at, o) =>
        {
            // Conditional jump on kind (low 7 bits); bit 7 inverts the result. Kinds 0-6 compare
            // the host's action result, where kind 4 also matches result 7.
            int kind = o[2] & 127;
            bool taken;
            switch (kind)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 5:
                case 6:
                    taken = vm.Host.ActionResult(task) == kind;
                    break;
                case 4:
                    int result = vm.Host.ActionResult(task);
                    taken = result == 4 || result == 7;
                    break;
                case 8:
                    taken = vm.Host.ComboActive;
                    break;
                // Moves the task's target to the next entry of Targets, wrapping to the first, and
                // jumps while more remain after the old one.
                case 7:
                    var targets = vm.Targets;
                    int index = 0;
                    while (index < targets.Count && !ReferenceEquals(targets[index], task.Target)) index++;
                    taken = index + 1 < targets.Count;
                    if (targets.Count > 0) task.Target = index + 1 < targets.Count ? targets[index + 1] : targets[0];
                    break;
                case 9:
                    taken = ReferenceEquals(task.Target, vm.Actor);
                    break;
                default:
                    throw new BattleEffectException($"Battle effect f8 kind {kind} (800c1924 table 80070e04) not implemented; task {task.Name} at bank offset 0x{at:x}.");
            }
            if ((o[2] & 128) != 0) taken = !taken;
            if (!taken) return Exit.Advance;
            task.Cursor = at + o.S16(0);
            return Exit.Continue;
        }, 0xF8);

        Register((vm, task, at, o) =>
        {
            // The radius operand is doubled; the watch jumps to the given target on arrival.
            vm.WatchApproach(task, o[2] << 1, at + o.S16(0), null, null);
            return Exit.Advance;
        }, 0xFB);

        Register((vm, task, at, o) =>
        {
            // With bit 7, the low bits choose a point kind for Place. Otherwise the task moves to
            // its parent's position plus parent subgroup n of the current frame, mirrored when the
            // parent's look is flipped and scaled by parent +44 (4096 = 1).
            int n = o[0];
            if ((n & 128) != 0)
            {
                vm.Place(task, at, n);
                return Exit.Advance;
            }
            var parent = task.Parent;
            if (parent == null || (parent.U32(60) & 3u) != 1u) return Exit.Advance;
            var groups = parent.FrameSet?.Subgroups(parent.Frame) ?? new (int, int, int)[8];
            int x = n < groups.Length ? groups[n].Item1 : 0;
            int y = n < groups.Length ? groups[n].Item2 : 0;
            if ((parent.U32(60) & 8u) != 0) x = -x;
            int scale = parent.S16(44);
            int dy = y * scale;
            if (dy < 0) dy += 4095;
            dy >>= 12;
            int dx = x * scale;
            if (dx < 0) dx += 4095;
            dx >>= 12;
            task.Set32(8, parent.S32(8));
            task.Set32(0, parent.S32(0) + (dx << 16));
            task.Set32(4, parent.S32(4) + (dy << 16));
            return Exit.Advance;
        }, 0xBC);

        Register((vm, task, at, o) =>
        {
            // Random turn in about -range/2..range/2, in units of 16 angle steps. Example range
            // 64: a random byte maps to 0..63, minus 32.
            int range = o[0];
            int turn = (vm.Host.Random() & 255) * range >> 8;
            turn -= range >> 1;
            vm.SetHeading(task, (short)(task.U16(50) + (turn << 4)));
            return Exit.Advance;
        }, 0xAC);

        Register((vm, task, at, o) =>
        {
            task.Set16(50, task.U16(50) + ((sbyte)o[0] << 4));
            vm.Velocity(task);
            return Exit.Advance;
        }, 0xA8);

        Register((vm, task, at, o) =>
        {
            // The bounce factor operand goes to VmWord bits 1-8, read by Motion.
            task.VmWord = task.VmWord & ~0x7FEu | (uint)o[0] << 1;
            return Exit.Advance;
        }, 0xAD);

        // Turns the velocity vector by a random angle about the third rotation axis, with the same
        // range rule as 0xAC.
        Register((vm, task, at, o) =>
        {
            int range = o[0];
            int turn = (vm.Host.Random() & 255) * range >> 8;
            turn -= range >> 1;
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(0, 0, (short)(turn << 4), ref rotation);
            var velocity = new BattlingVector(task.S32(12), task.S32(16), task.S32(20));
            BattlingMath.Apply(in rotation, in velocity, out BattlingVector turned);
            task.Set32(12, turned.X);
            task.Set32(16, turned.Y);
            task.Set32(20, turned.Z);
            return Exit.Advance;
        }, 0xC4);

        Register((vm, task, at, o) =>
        {
            // Puts the task at a random point at a random distance up to spread, scaled by +44 and
            // +58, from its current integer position, along a random direction.
            int spread = o[0];
            int product = ((vm.Host.Random() & 255) * spread >> 8) * task.S16(44);
            if (product < 0) product += 4095;
            int radius = (short)MotionScale(task, product >> 12);
            int yaw = (short)vm.Host.Random();
            int pitch = (short)vm.Host.Random();
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(yaw, pitch, 0, ref rotation);
            task.Set32(0, OffsetAlong(rotation.M00, task.S16(2), radius) << 16);
            task.Set32(4, OffsetAlong(rotation.M10, task.S16(6), radius) << 16);
            task.Set32(8, OffsetAlong(rotation.M20, task.S16(10), radius) << 16);
            return Exit.Advance;
        }, 0xC1);

        for (int axisIndex = 0; axisIndex < 3; axisIndex++)
        {
            int axis = axisIndex;
            Register((vm, task, at, o) =>
            {
                // Operand word: bits 0-8 are the angle in steps of 8, bits 9-11 a subgroup, bit 12
                // absolute rather than added. Angles about the second and third axes are negated
                // when mirrored.
                ushort word = (ushort)o.S16(0);
                int angle = (word & 511) << 3;
                int group = word >> 9 & 7;
                bool absolute = (word >> 12 & 1) != 0;
                if (axis > 0 && (task.SpeedWord & 4u) != 0) angle = -angle;
                // Subgroups 1-7 rotate an entry of the subgroup table at group * 8 + 2 + axis * 2;
                // without a table the instruction does nothing.
                if (group != 0)
                {
                    byte[] table = task.SubgroupTable;
                    if (table == null) return Exit.Advance;
                    Span<byte> entry = table.AsSpan(group * 8 + 2 + axis * 2, 2);
                    BinaryPrimitives.WriteInt16LittleEndian(entry, (short)(absolute ? angle : BinaryPrimitives.ReadInt16LittleEndian(entry) + angle));
                    vm.Host.Drew(task);
                    return Exit.Advance;
                }
                // Sets +60 bit 0x10000000 so RebuildObjectMatrix recomputes the rotation.
                task.SetObject16(axis * 2, absolute ? angle : task.ObjectS16(axis * 2) + angle);
                task.Set32(60, task.U32(60) | 0x10000000u);
                vm.Host.Drew(task);
                return Exit.Advance;
            }, 0xCD + axis);
        }

        Register((vm, task, at, o) =>
        {
            vm.Host.HitCue(task);
            return Exit.Advance;
        }, 0x8B);

        Register((vm, task, at, o) =>
        {
            vm.AimJump(task);
            return Exit.Advance;
        }, 0x89);

        // The first operand names a sub-opcode whose operands start after it.
        Register((vm, task, at, o) => vm.Sub(task, at, o[0], new Operands(task.Code, at + 2)), 0xC3, 0xEC, 0xF9);

        Register((vm, task, at, o) =>
        {
            var local = Local(task, o[1]);
            // Runs a sub-opcode whose operands are read from a local instead of the instruction.
            return vm.Sub(task, at, o[0], local.Item1 ? new Operands(task.Record, local.Item2) : new Operands(task.Code, local.Item2));
        }, 0xE8);

        Register((vm, task, at, o) =>
        {
            // Runs another opcode's kernel handler with its operands taken from a local; that
            // handler must return Advance, or this throws.
            int op = o[0];
            Handler handler = KernelHandlerOf(op);
            if (handler == null)
            {
                if (BattleEffectOpcodes.BattleHandler(op) != 0x800C1FE4u)
                {
                    throw new BattleEffectException($"Sprite program c8 at 0x{at:x} (task {task.Name}) runs the kernel handler {BattleEffectOpcodes.KernelHandler(op):x8} of opcode {op:x2}, which this interpreter only has as the battle's {BattleEffectOpcodes.BattleHandler(op):x8}.");
                }
                throw vm.Unimplemented(task, at, op, -1);
            }
            var local = Local(task, o[1]);
            if (handler(vm, task, at, local.Item1 ? new Operands(task.Record, local.Item2) : new Operands(task.Code, local.Item2)) != Exit.Advance)
            {
                throw new BattleEffectException($"Battle effect c8 at 0x{at:x} (task {task.Name}): opcode {op:x2} moves the cursor, which 800c1ff8 would overwrite.");
            }
            return Exit.Advance;
        }, 0xC8);

        Register((vm, task, at, o) =>
        {
            // Sets the view index in VmWord bits 11-16 from the signed operand's low 6 bits.
            task.VmWord = task.VmWord & ~0x1F800u | (uint)(((sbyte)o[0] & 63) << 11);
            return Exit.Advance;
        }, 0xB3);

        Register((vm, task, at, o) =>
        {
            if (task.Travelling) task.SetTravel16(12, o[0]);
            return Exit.Advance;
        }, 0xC6);

        Register((vm, task, at, o) =>
        {
            if (task.Travelling) task.SetTravel16(12, o.S16(0));
            return Exit.Advance;
        }, 0xC9);

        Register((vm, task, at, o) =>
        {
            // Texture page from the set origin: x / 64 plus 16 when y has bit 256. Example (768,
            // 256): 12 | 16 = 28.
            var (x, y) = task.SetOrigin;
            vm.ModelTexturePage = ((x & 1023) >> 6 | (y & 256) >> 4) & 31;
            vm.ModelTextureMode = 1;
            return Exit.Advance;
        }, 0x8D);

        Register((vm, task, at, o) =>
        {
            // Only mode 2 tasks take their parent's heading as the object's second rotation angle.
            if ((task.U32(60) & 3u) != 2u) return Exit.Advance;
            var parent = task.Parent ?? throw new BattleEffectException($"Sprite program 94 at 0x{at:x} (task {task.Name}) turns to its parent's heading (+70), and the task has none.");
            task.SetObject16(2, parent.S16(50));
            task.Set32(60, task.U32(60) | 0x10000000u);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0x94);

        Register((vm, task, at, o) =>
        {
            var upload = vm.UploadVram ?? throw new BattleEffectException($"Sprite program fc at 0x{at:x} (task {task.Name}) uploads pictures to VRAM, and the interpreter has no VRAM owner.");
            byte[] code = task.Code;
            int Read16(int offset) => code[offset] | code[offset + 1] << 8;
            // Operands are a signed 24-bit offset relative to the byte after the opcode. The block
            // holds a 32-bit count, a table of count words that is skipped, then count records;
            // records of kind 0x1100 are placed relative to the set origin, 0x1101 absolutely, and
            // any other kind ends the upload.
            int block = at + 1 + (o[0] | o[1] << 8 | (sbyte)o[2] << 16);
            int count = Read16(block) | Read16(block + 2) << 16;
            int cursor = block + count * 4 + 4;
            for (int i = 0; i < count; i++)
            {
                int kind = Read16(cursor) | Read16(cursor + 2) << 16;
                cursor += 4;
                int x, y;
                if (kind == 0x1100)
                {
                    x = task.SetOrigin.Item1 + Read16(cursor + 4);
                    y = task.SetOrigin.Item2 + Read16(cursor + 6);
                }
                else
                {
                    if (kind != 0x1101) break;
                    x = Read16(cursor) + Read16(cursor + 4);
                    y = Read16(cursor + 2) + Read16(cursor + 6);
                }
                cursor += 8;
                int width = Read16(cursor);
                int height = Read16(cursor + 2);
                cursor += 4;
                var words = new ushort[width * height];
                for (int w = 0; w < words.Length; w++) words[w] = (ushort)Read16(cursor + 2 * w);
                upload((short)x, (short)y, width, height, words);
                cursor += width * height * 2;
            }
            return Exit.Advance;
        }, 0xFC);

        Register((vm, task, at, o) =>
        {
            // Model at a signed 24-bit offset past the opcode; its first 16 bytes must lie inside
            // the bank.
            int model = at + 1 + (o[0] | o[1] << 8 | (sbyte)o[2] << 16);
            if (model < 0 || model + 16 > task.Code.Length)
            {
                throw new BattleEffectException($"Sprite program f5 at 0x{at:x} (task {task.Name}) names a model at 0x{model:x}, outside its bank.");
            }
            task.Model = task.Code;
            task.ModelAt = model;
            task.ModelKind = SpriteModelKind.FieldModelBlock;
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xF5);

        Register((vm, task, at, o) =>
        {
            // The model data starts 16 bytes past the named offset, and that point may equal the
            // bank length but not exceed it.
            int model = at + 1 + (o[0] | o[1] << 8 | (sbyte)o[2] << 16) + 16;
            if (model < 16 || model > task.Code.Length)
            {
                throw new BattleEffectException($"Sprite program f6 at 0x{at:x} (task {task.Name}) names a model at 0x{model - 16:x}, outside its bank.");
            }
            task.Model = task.Code;
            task.ModelAt = model;
            task.ModelKind = SpriteModelKind.FieldModel;
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xF6);

        // Always throws; the message states why the instruction has no defined effect.
        Register((vm, task, at, o) =>
            throw new BattleEffectException($"Sprite program f7 at 0x{at:x} (task {task.Name}): 80021300 clears the word at [s2 + 10h] + 4 with the step's s2 ({(vm.OverlayStep ? "the task: its +10 used as a pointer" : "the opcode byte: an unaligned read at 107h, an address error")}); not a defined instruction."),
            0xF7);

        Register((vm, task, at, o) =>
        {
            // Sets the depth coordinate to the signed operand as a 16.16 integer part.
            task.Set32(8, o.S16(0) << 16);
            return Exit.Advance;
        }, 0xEF);

        KernelOnly[0xA4] = (vm, task, at, o) =>
        {
            // Kernel variant: starts an animation on the task's target, which must exist.
            vm.StartAnimation(task.Target ?? throw new BattleEffectException($"Sprite program a4 at 0x{at:x} (task {task.Name}): kernel 80020d9c starts an animation on the owner (+74), which the task does not have."), (sbyte)o[0]);
            return Exit.Advance;
        };

        KernelOnly[0xA7] = (vm, task, at, o) =>
        {
            // Kernel variant of the wait: the high bit sets a global pause instead; otherwise it
            // adds (n + 1) * TimeFactor / 256 ticks, minimum 1, and continues executing.
            int n = o[0];
            if ((n & 128) != 0)
            {
                vm.GlobalPause = (n & 127) + 1;
                return Exit.Advance;
            }
            int ticks = (n + 1) * task.TimeFactor;
            if (ticks < 0) ticks += 255;
            ticks >>= 8;
            if (ticks == 0) ticks = 1;
            task.Wait += ticks;
            return Exit.Advance;
        };

        RegisterSub((vm, task, at, o) =>
        {
            // Plays one voice per slot while voices are loaded; three character values are
            // remapped before the sound index is formed as character + 82.
            if (!vm.VoiceLoaded) return;
            int slot = task.Slot;
            if ((vm.VoicedMask >> slot & 1) != 0) return;
            int character = vm.Host.Character(slot);
            character = character switch
            {
                9 => 2,
                10 => 6,
                8 => 15,
                _ => character,
            };
            vm.VoicedMask |= 1 << slot;
            if (vm.CommonSounds != null) vm.Host.Sound(task, vm.CommonSounds, character + 82, 0x80039E60u);
        }, 0x56);

        RegisterSub((vm, task, at, o) =>
        {
            // Leaves free flight and sets the ground height again.
            task.Set32(60, task.U32(60) & ~0x4000000u);
            vm.Ground(task);
        }, 0x1F);

        RegisterSub((vm, task, at, o) =>
        {
            // Copies the x and y of subgroup o[0] of the current frame into object bytes 60 and
            // 61; only mode 1 tasks with a set do this.
            if ((task.U32(60) & 3u) != 1u || task.FrameSet == null) return;
            var groups = task.FrameSet.Subgroups(task.Frame);
            int group = o[0];
            if (group >= groups.Length)
            {
                throw new BattleEffectException($"Battle effect sub 30 at 0x{at:x} (task {task.Name}) names subgroup {group} of 8.");
            }
            task.Object[60] = (byte)groups[group].Item1;
            task.Object[61] = (byte)groups[group].Item2;
        }, 0x30);

        RegisterSub((vm, task, at, o) =>
        {
            // Gravity from a doubled signed operand weighted by +130, then multiplied by 32 and by
            // the square of FrameSkip + 1.
            int gravity = ((sbyte)o[0] << 1) * task.S16(130);
            if (gravity < 0) gravity += 4095;
            task.Set32(28, (gravity >> 12 << 5) * (vm.FrameSkip + 1) * (vm.FrameSkip + 1));
        }, 0x34);

        RegisterSub((vm, task, at, o) =>
        {
            if (task.SoundSet != null) vm.Host.Sound(task, task.SoundSet, o[0], 0x80039DB8u);
        }, 0x4F);

        Register((vm, task, at, o) =>
        {
            if (task.SoundSet != null) vm.Host.Sound(task, task.SoundSet, o[0], 0x80039E60u);
            return Exit.Advance;
        }, 0xB9);

        Register((vm, task, at, o) =>
        {
            if (vm.CommonSounds != null) vm.Host.Sound(task, vm.CommonSounds, o[0], 0x80039E60u);
            return Exit.Advance;
        }, 0xB0);

        Register((vm, task, at, o) =>
        {
            // The fade block holds three bytes, a halved fourth byte, and a mode byte where 0
            // reuses FaderMode and n picks mode n - 1; while FaderHeld the mode is stored but no
            // fade starts.
            int fade = at + 1 + o.S16(0);
            byte[] code = task.Code;
            int mode = code[fade + 4] == 0 ? vm.FaderMode.GetValueOrDefault(1) : code[fade + 4] - 1;
            vm.FaderMode = mode;
            if (!vm.FaderHeld) vm.Host.Fade(mode, code[fade], code[fade + 1], code[fade + 2], code[fade + 3] >> 1);
            return Exit.Advance;
        }, 0xCA);

        Register((vm, task, at, o) =>
        {
            int shake = at + 1 + o.S16(0);
            byte[] code = task.Code;
            vm.Host.Shake(code[shake], code[shake + 1], code[shake + 2], code[shake + 3]);
            return Exit.Advance;
        }, 0xCB);

        Register((vm, task, at, o) =>
        {
            // Spawns a child from a header in the same bank, relative to this instruction.
            vm.Spawn(task, task.Code, at + 1 + o.S16(0), null);
            return Exit.Advance;
        }, 0xE0);

        Register((vm, task, at, o) =>
        {
            // Spawns a child from animation o[0] of the common effect bank.
            var bank = vm.CommonBank ?? throw new BattleEffectException($"Battle effect bd at 0x{at:x} (task {task.Name}) needs the common effect bank (directory 44).");
            vm.Spawn(task, bank.Data, bank.AnimationHeader(o[0]), null);
            return Exit.Advance;
        }, 0xBD);

        Register((vm, task, at, o) =>
        {
            // Makes a child draw from its parent's subgroup table; sets without picture sheets
            // switch to drawing type 14, and the frame is marked again so it is recomposed.
            var parent = task.Parent;
            if (parent == null || (task.U32(60) & 3u) == 0) return Exit.Advance;
            var set = task.FrameSet;
            if (set != null && !set.SheetPictures) task.Set32(64, task.U32(64) & ~0x1E000u | 0x1C000u);
            byte[] table = parent.SubgroupTable;
            if (table != null)
            {
                table.CopyTo(task.MakeSubgroupTable(), 0);
                task.Object[60] = parent.Object[60];
                task.Object[61] = parent.Object[61];
            }
            vm.SetFrame(task, task.Frame);
            return Exit.Advance;
        }, 0x93);

        for (int axisIndex = 0; axisIndex < 3; axisIndex++)
        {
            int axis = axisIndex;
            Register((vm, task, at, o) =>
            {
                // Moves along one axis by the signed operand scaled by +44 and +58; the x move is
                // negated when mirrored.
                int step = (sbyte)o[0] * task.S16(44);
                if (step < 0) step += 4095;
                int move = MotionScale(task, step >> 12) << 16;
                if (axis == 0 && (task.SpeedWord & 4u) != 0) move = -move;
                task.Set32(axis * 4, task.S32(axis * 4) + move);
                return Exit.Advance;
            }, 0xA9 + axis);
        }

        Register((vm, task, at, o) =>
        {
            vm.ReleaseChildren(task);
            return Exit.Advance;
        }, 0x96);

        Register((vm, task, at, o) =>
        {
            // Starts an animation on the target; a target without animations gets a gear animation
            // through the host instead.
            var target = task.Target ?? throw new BattleEffectException($"Battle effect a4 at 0x{at:x} (task {task.Name}) has no target task (+74).");
            if (target.Animations == null)
            {
                vm.Host.GearAnimation(target.Slot, 1 << task.Slot, (sbyte)o[0]);
                return Exit.Advance;
            }
            vm.StartAnimation(target, (sbyte)o[0]);
            return Exit.Advance;
        }, 0xA4);

        Register((vm, task, at, o) =>
        {
            // Adds twice the operand to the object's second scale component (SetScale writes the
            // three at object offsets 6, 8, 10).
            task.SetObject16(6, task.ObjectS16(6) + (o.S16(0) << 1));
            task.Set32(60, task.U32(60) | 0x10000000u);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xE9);

        Register((vm, task, at, o) =>
        {
            task.SetObject16(8, task.ObjectS16(8) + (o.S16(0) << 1));
            task.Set32(60, task.U32(60) | 0x10000000u);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xEA);

        Register((vm, task, at, o) =>
        {
            // Pushes one byte onto the local stack.
            int slot = task.LocalStack - 1;
            task.LocalStack = slot;
            task.Record[142 + slot] = o[0];
            return Exit.Advance;
        }, 0xB4);

        Register((vm, task, at, o) =>
        {
            // Drops (positive) or reserves (negative) stack bytes by moving LocalStack.
            task.LocalStack = task.LocalStack - (sbyte)o[0];
            return Exit.Advance;
        }, 0xB8);

        Register((vm, task, at, o) =>
        {
            var local = Local(task, o[0]);
            // Writes a random value in 0..o[1]-1 into the local.
            int value = (vm.Host.Random() & 255) * o[1] >> 8;
            WriteLocal(task, local, value);
            return Exit.Advance;
        }, 0xE5);

        Register((vm, task, at, o) =>
        {
            WriteLocal(task, Local(task, o[0]), o[1]);
            return Exit.Advance;
        }, 0xDF);

        Register((vm, task, at, o) =>
        {
            task.Set16(54, o[0]);
            return Exit.Advance;
        }, 0xBF);

        Register((vm, task, at, o) => Exit.Advance, 0x9F);

        Register((vm, task, at, o) =>
        {
            // Sets the program window that locals with bit 7 address.
            task.Window = at + o.S16(0);
            return Exit.Advance;
        }, 0xCC);

        Register((vm, task, at, o) =>
        {
            // Stops horizontal motion and speed; vertical velocity is kept.
            task.Set32(12, 0);
            task.Set32(20, 0);
            task.Set32(24, 0);
            return Exit.Advance;
        }, 0x8A);

        Register((vm, task, at, o) =>
        {
            // Sets speed +24 and derives horizontal velocity from the heading.
            task.Set32(24, vm.Speed(task, o[0]));
            vm.Velocity(task);
            return Exit.Advance;
        }, 0xA0);

        Register((vm, task, at, o) =>
        {
            task.Set32(24, task.S32(24) + vm.Speed(task, o[0]));
            vm.Velocity(task);
            return Exit.Advance;
        }, 0xA5);

        Register((vm, task, at, o) =>
        {
            // Vertical velocity from the travel record's value when set, else from the operand,
            // divided by TimeFactor / 256.
            int speed = task.Travelling && task.TravelS32(0) != 0 ? task.TravelS32(0) : vm.Speed(task, o[0]);
            task.Set32(16, (speed << 8) / Math.Max(1, task.TimeFactor));
            Trace?.Invoke($"a1 {task.Name} operand={(sbyte)o[0]} speed={speed} time={task.TimeFactor} m82={task.S16(130)} vy={task.S32(16)} gravity={task.S32(28)}");
            return Exit.Advance;
        }, 0xA1);

        Register((vm, task, at, o) =>
        {
            // VmWord bit 1 blocks the push; Spawn clears that bit on every child.
            if ((task.VmWord & 1u) != 0) return Exit.Advance;
            int push = (sbyte)o[0] << 4;
            push *= vm.FrameSkip + 1;
            push *= task.S16(130);
            if (push < 0) push += 4095;
            push >>= 12;
            task.Set32(16, task.S32(16) + (push << 16) / Math.Max(1, task.TimeFactor));
            return Exit.Advance;
        }, 0xA6);

        Register((vm, task, at, o) =>
        {
            // Gravity from the travel record when that value is set.
            if (task.Travelling && task.TravelS32(4) != 0)
            {
                task.Set32(28, task.TravelS32(4));
                return Exit.Advance;
            }
            // Otherwise from the operand: weighted by +130, scaled by (65536 / TimeFactor)^2 /
            // 65536 and by the square of FrameSkip + 1.
            int gravity = ((sbyte)o[0] << 6) * task.S16(130);
            if (gravity < 0) gravity += 4095;
            gravity = gravity >> 12 << 5;
            int time = 65536 / Math.Max(1, task.TimeFactor);
            int timeSquared = time * time;
            if (timeSquared < 0) timeSquared += 255;
            int scaled = gravity * (timeSquared >> 8);
            if (scaled < 0) scaled += 255;
            scaled >>= 8;
            task.Set32(28, scaled * (vm.FrameSkip + 1) * (vm.FrameSkip + 1));
            return Exit.Advance;
        }, 0xA3);

        Register((vm, task, at, o) =>
        {
            // Main wait: the cursor moves past the 2-byte instruction and the step stops. A high
            // bit sets GlobalPause and waits one tick; otherwise the wait is (n + 2) * TimeFactor
            // / 256, minimum 1.
            task.Cursor = at + 2;
            int n = o[0];
            if ((n & 128) != 0)
            {
                vm.GlobalPause = (n & 127) + 1;
                task.Wait += 1;
                return Exit.Stop;
            }
            int ticks = (n + 2) * task.TimeFactor;
            if (ticks < 0) ticks += 255;
            ticks >>= 8;
            if (ticks == 0) ticks = 1;
            task.Wait += ticks;
            return Exit.Stop;
        }, 0xA7);

        Register((vm, task, at, o) =>
        {
            // Clears bit 0 of +43 and reapplies the look; 0x92 sets the same bit.
            task.Set8(43, task.U8(43) & 254);
            SpritePieces.ApplyLook(task);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0x91);

        Register((vm, task, at, o) =>
        {
            task.Set8(43, task.U8(43) | 1);
            SpritePieces.ApplyLook(task);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0x92);

        Register((vm, task, at, o) =>
        {
            // Sets the three colour bytes +40..+42; mode 2 tasks also copy them to object offsets
            // 56-60.
            for (int i = 0; i < 3; i++) task.Set8(40 + i, o[i]);
            uint mode = task.U32(60) & 3u;
            if (mode == 2u)
            {
                for (int i = 0; i < 3; i++) task.SetObject16(56 + i * 2, o[i]);
            }
            SpritePieces.ApplyLook(task);
            if (mode == 1u || mode == 2u) vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xF1);

        Register((vm, task, at, o) =>
        {
            // Adds signed amounts to the colours, clamped to 0..255. Drawing type 15 TMD models
            // with +64 bit 2 clear also get both packet colour buffers recoloured.
            for (int i = 0; i < 3; i++) task.Set8(40 + i, Math.Clamp(task.U8(40 + i) + (sbyte)o[i], 0, 255));
            uint mode = task.U32(60) & 3u;
            if (mode == 2u)
            {
                for (int i = 0; i < 3; i++) task.SetObject16(56 + i * 2, task.ObjectS16(56 + i * 2) + (sbyte)o[i]);
            }
            SpritePieces.ApplyLook(task);
            if (mode == 1u || mode == 2u) vm.Host.Drew(task);
            if ((task.U32(64) >> 13 & 15u) == 15u && task.Model != null && task.ModelKind == SpriteModelKind.Tmd && (task.U32(64) & 2u) == 0)
            {
                TmdObject tmd = vm.TmdOf(task);
                for (int buffer = 0; buffer < 2; buffer++)
                {
                    byte[] colours = task.PacketColours[buffer] ??= BattleModelPackets.Prepared(tmd);
                    BattleModelPackets.Recolour(tmd, colours, task.ObjectS16(56), task.ObjectS16(58), task.ObjectS16(60));
                }
            }
            return Exit.Advance;
        }, 0xF2);

        Register((vm, task, at, o) =>
        {
            if (Blend(task, o[0]))
            {
                SpritePieces.ApplyLook(task);
                vm.Host.Drew(task);
            }
            return Exit.Advance;
        }, 0xBA);

        Register((vm, task, at, o) =>
        {
            // Adds the signed operand to the 16-bit word at +48.
            task.Set16(48, task.U16(48) + (sbyte)o[0]);
            return Exit.Advance;
        }, 0xBB);

        // Object rotation helpers: 0xAE adds to the third angle with mirroring, 0xAF sets it, 0xB6
        // and 0xB7 add to the first and second angles.
        Register((vm, task, at, o) => TurnObject(vm, task, o[0], 4, true, true), 0xAE);
        Register((vm, task, at, o) => TurnObject(vm, task, o[0], 4, false, true), 0xAF);
        Register((vm, task, at, o) => TurnObject(vm, task, o[0], 0, true, false), 0xB6);
        Register((vm, task, at, o) => TurnObject(vm, task, o[0], 2, true, false), 0xB7);

        Register((vm, task, at, o) =>
        {
            // Scale from the operand times 256, so 16 gives 4096; mode 0 tasks ignore it.
            if ((task.U32(60) & 3u) != 0) vm.SetScale(task, (sbyte)o[0] << 8);
            return Exit.Advance;
        }, 0xB5);

        Register((vm, task, at, o) =>
        {
            vm.SetScale(task, (short)(task.S16(44) + (o.S16(0) << 1)));
            return Exit.Advance;
        }, 0xE7);

        Register((vm, task, at, o) =>
        {
            // Frame word: bits 0-8 frame, bit 9 flip, bit 10 look bit 4, bits 11-14 duration minus
            // one, bit 15 a lookup of the frame in the alias table.
            int word = o.S16(0);
            int ticks = (word >> 11 & 15) + 1;
            int frame = word & 511;
            ticks *= task.TimeFactor;
            if (ticks < 0) ticks += 255;
            ticks >>= 8;
            if (ticks == 0) ticks = 1;
            if ((task.U32(60) & 3u) != 1u)
            {
                task.Frame = frame;
            }
            else
            {
                if (word < 0 && frame != 0)
                {
                    if (task.AliasTable < 0)
                    {
                        throw new BattleEffectException($"Battle effect be with an aliased frame needs the bank's alias table (+60); task {task.Name} at 0x{at:x}.");
                    }
                    // Aliased frames are looked up at AliasTable + frame - 1.
                    frame = task.Code[task.AliasTable + frame - 1];
                }
                uint speed = task.SpeedWord & ~8u | (uint)(word >> 6 & 8);
                task.SpeedWord = speed;
                uint look = task.U32(60) & ~8u | ((speed >> 3 ^ speed >> 2) & 1u) << 3;
                look = (word >> 10 & 1) != 0 ? look | 16u : look & ~16u;
                task.Set32(60, look);
                vm.SetFrame(task, frame);
            }
            // Adds the scaled wait and moves past the 3-byte instruction before stopping, whatever
            // the drawing mode.
            task.Wait += ticks;
            task.Cursor = at + 3;
            return Exit.Stop;
        }, 0xBE);
    }

    /// <summary>
    /// Runs a sub-opcode handler. The handler returns nothing; it can only ask for a repeat through
    /// _repeat, which puts the cursor back on this instruction.
    /// </summary>
    private Exit Sub(BattleEffectTask task, int at, int sub, Operands operands)
    {
        if (sub < 1 || sub > 0x6B)
        {
            throw new BattleEffectException($"Battle effect sub-opcode {sub:x2} at 0x{at:x} (task {task.Name}) is outside 800b3f04's 1..6b.");
        }
        SubHandler handler = Subs[sub];
        if (handler == null) throw Unimplemented(task, at, task.Code[at], sub);
        _repeat = false;
        handler(this, task, at, operands);
        if (_repeat)
        {
            task.Cursor = at;
            return Exit.Continue;
        }
        return Exit.Advance;
    }

    /// <summary>
    /// Drawing type from the header's second byte: its low 3 bits, plus 8 when bit 6 is set.
    /// </summary>
    public static int HeaderType(byte[] bank, int header) =>
        (bank[header + 1] & 7) + ((bank[header + 1] & 64) != 0 ? 8 : 0);

    /// <summary>
    /// Drawing mode per type: 0 has no object, 2 is a model object, 1 is a sprite.
    /// </summary>
    public static int DrawingMode(int type) => type switch
    {
        1 or 4 or 8 or 9 => 0,
        2 or 7 or 15 => 2,
        _ => 1,
    };

    /// <summary>
    /// Creates a child task that inherits the parent's target, animations, sets, sounds, position,
    /// velocity, heading, scale and several flag words, then starts it at header and adds it to the
    /// task list. Task counting is suspended while the parent has +176 bit 0x100.
    /// </summary>
    public BattleEffectTask Spawn(BattleEffectTask parent, byte[] bank, int header, SpriteSetRecord @record = null)
    {
        bool counting = CountTasks;
        if ((parent.U32(176) & 0x100u) != 0) CountTasks = false;
        try
        {
            // +176 bit 0x800 marks the parent as having spawned, which makes Release detach its
            // children.
            parent.Set32(176, parent.U32(176) | 0x800u);
            var child = new BattleEffectTask
            {
                Name = $"{parent.Name}/{header:x}",
                Parent = parent,
                Target = parent.Target,
                Animations = parent.Animations,
                Primary = parent.Primary,
                Alternate = parent.Alternate,
                OnAlternate = parent.OnAlternate,
                AliasTable = parent.AliasTable,
                SoundSet = parent.SoundSet,
                Ticker = BattleEffectTicker.EndsWithProgram,
                SetRecord = @record ?? parent.Place,
            };
            child.Initialize();
            int type = HeaderType(bank, header);
            // Header type 3 takes the parent's drawing type.
            if (type == 3) type = (int)(parent.U32(64) >> 13) & 15;
            int mode = DrawingMode(type);
            child.HasObject = mode != 0;
            uint drawing = (uint)((type & 15) << 13) | parent.U32(64) & 0x1F00u | parent.U32(64) & 0x40000u;
            uint look = (uint)(mode & 3) | parent.U32(60) & 8u | parent.U32(60) & 16u | parent.U32(60) & 0xFF00u;
            child.Set32(60, (look | 0x4000000u) & ~4u);
            child.Set32(24, parent.S32(24));
            child.Set16(50, parent.S16(50));
            child.Set16(44, parent.S16(44));
            child.Set16(52, parent.U16(52));
            // Parent +176 bit 0x200 passes its +58 scale on and forces drawing bits 8-12 to 0x300.
            uint scaled = parent.U32(176) & 0x200u;
            if (scaled != 0)
            {
                drawing = drawing & ~0x1F00u | 0x300u;
                child.Set16(58, parent.U16(58));
            }
            child.Set32(64, drawing);
            child.Slot = parent.Slot;
            child.Set32(176, scaled & ~0x100u | parent.U32(176) & 0x100u);
            child.SpeedWord = child.SpeedWord & ~64u | parent.SpeedWord & 64u;
            child.SpeedWord = child.SpeedWord & ~0x7FF80u | parent.SpeedWord & 0x7FF80u;
            child.SpeedWord = child.SpeedWord & ~4u | parent.SpeedWord & 4u;
            // A travelling parent does not pass on its travel record.
            child.Travel = parent.Travelling ? null : parent.Travel;
            child.VmWord &= ~1u;
            child.Set16(130, parent.S16(130));
            child.Set8(141, parent.U8(175));
            child.Set32(120, parent.S32(120));
            foreach (int offset in new[] { 0, 4, 8, 12, 16, 20 })
            {
                child.Set32(offset, parent.S32(offset));
            }
            // Model children copy the parent's first 12 object bytes: three rotation angles and
            // three scales.
            if (mode != 0) Array.Copy(parent.Object, child.Object, 12);
            // Start runs before Add, so the child's serial is only assigned once its state is set;
            // TypeStart runs after Add because a camera controller attaches to the camera.
            Start(child, bank, header);
            parent.Children.Add(child);
            Add(child);
            TypeStart(child, type);
            Spawns++;
            if (child.Ticker == BattleEffectTicker.CameraController) ControllersStarted++;
            Host.Spawned(child);
            return child;
        }
        finally
        {
            CountTasks = counting;
        }
    }

    /// <summary>
    /// Spawns a task with no parent at (x, y, z) from a set's animation, copying look state from
    /// Actor when there is one; +130 is BattleScale.
    /// </summary>
    public BattleEffectTask SpawnFree(SpriteBank @set, int animation, short x, short y, short z, string name, SpriteSetRecord @record = null)
    {
        int header = @set.AnimationHeader(animation);
        var task = new BattleEffectTask
        {
            Name = name,
            Primary = @set,
            Ticker = BattleEffectTicker.EndsWithProgram,
            SetRecord = @record ?? new SpriteSetRecord(),
        };
        task.Initialize();
        int type = HeaderType(@set.Data, header);
        int mode = DrawingMode(type);
        task.HasObject = mode != 0;
        var actor = Actor;
        if (actor != null)
        {
            task.Target = actor.Target;
            task.Set32(24, actor.S32(24));
            task.Set16(50, actor.S16(50));
            task.Set32(64, task.U32(64) & ~0x1F00u | actor.U32(64) & 0x1F00u);
            task.Set32(60, task.U32(60) & ~24u | actor.U32(60) & 24u);
            task.Record[61] = actor.Record[61];
            task.Set16(44, actor.S16(44));
            task.Set32(60, (task.U32(60) | 0x4000000u) & ~4u);
            task.SpeedWord = task.SpeedWord & ~4u | actor.SpeedWord & 4u;
            task.SpeedWord = task.SpeedWord & ~0x7FF80u | actor.SpeedWord & 0x7FF80u;
            task.Set32(124, actor.S32(124));
            task.Travel = actor.Travel;
            task.VmWord = task.VmWord & 0x3FFFFFFFu | actor.VmWord & 0xC0000000u;
            task.SpeedWord = task.SpeedWord & ~3u | actor.SpeedWord & 3u;
            task.SoundSet = actor.SoundSet;
            task.Set8(141, actor.U8(175));
        }
        task.Set16(52, 0);
        task.Set32(64, task.U32(64) & ~0x1E000u | (uint)((type & 15) << 13));
        task.Set32(60, task.U32(60) & ~3u | (uint)(mode & 3));
        task.Set16(130, BattleScale);
        task.Set32(0, x << 16);
        task.Set32(4, y << 16);
        task.Set32(8, z << 16);
        Start(task, @set.Data, header);
        Add(task);
        TypeStart(task, type);
        Spawns++;
        if (task.Ticker == BattleEffectTicker.CameraController) ControllersStarted++;
        Host.Spawned(task);
        return task;
    }

    /// <summary>
    /// Types 10-13 become camera controllers starting at the camera's current eye (even) or target
    /// (odd) controller position; 12 and 13 are stored as types 10 and 11 with +52 set to 1. Types
    /// 8 and 9 set their +43 and +52 defaults.
    /// </summary>
    private void TypeStart(BattleEffectTask task, int type)
    {
        switch (type)
        {
            case 10:
            case 11:
            case 12:
            case 13:
                var camera = Camera ?? throw new BattleEffectException($"Battle effect task {task.Name} is a camera controller (drawing type {type:x}, 80024730 -> 800bc158) but the interpreter has no battle camera.");
                bool target = (type & 1) != 0;
                if (type >= 12)
                {
                    task.Set16(52, 1);
                    task.Set32(64, task.U32(64) & ~0x1E000u | (uint)(type - 2 << 13));
                }
                else
                {
                    task.Set16(52, 0);
                }
                camera.AttachController(task);
                var (x, y, z) = target ? camera.TargetController : camera.EyeController;
                task.Set32(0, x);
                task.Set32(4, y);
                task.Set32(8, z);
                task.Ticker = BattleEffectTicker.CameraController;
                return;
            case 8:
                task.Set8(43, 104);
                task.Set16(52, 1);
                return;
            case 9:
                task.Set16(54, 3);
                task.Set8(43, 96);
                task.Set16(52, 1);
                return;
        }
    }

    /// <summary>
    /// Ends every child not marked KeepOnRelease and drops them from the list; kept children remain
    /// listed.
    /// </summary>
    public void ReleaseChildren(BattleEffectTask parent)
    {
        foreach (var child in parent.Children.ToArray())
        {
            if (!child.KeepOnRelease) EndTask(child);
        }
        parent.Children.RemoveAll(child => !child.KeepOnRelease);
    }

    /// <summary>
    /// Heading and flat distance to the destination, and a landing height that is the smaller of
    /// the destination's y and the ground under it.
    /// </summary>
    private void JumpGeometry(BattleEffectTask task, out int heading, out int distance, out int height)
    {
        int dx = task.S16(160) - task.S16(2);
        int dz = task.S16(164) - task.S16(10);
        var atan = Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c).");
        heading = -atan.Atan2(dz, dx);
        distance = BattlingMath.SquareRoot0((short)dx * (short)dx + (short)dz * (short)dz);
        int ground = Terrain == null ? task.S16(162) : Terrain.Ground(task.S16(160), task.S16(162), task.S16(164), task.S32(120)).Item2;
        height = task.S16(162) < ground ? task.S16(162) : ground;
    }

    /// <summary>
    /// Aims a jump to the destination using the current vertical velocity and gravity. Frames is
    /// the time to return to launch height: vy -0x40000 with gravity 0x2000 gives 64. Horizontal
    /// speed is distance over frames, vertical velocity is corrected for the height difference, and
    /// one vertical motion step runs.
    /// </summary>
    public void AimJump(BattleEffectTask task)
    {
        int gravity = task.S32(28);
        if (gravity == 0)
        {
            throw new BattleEffectException("Battle effect 89 on " + task.Name + ": a jump aimed without gravity divides by zero (800ba790).");
        }
        int frames = -(task.S32(16) * 2 / gravity);
        // Positions are truncated to whole units before the jump is measured.
        task.Set32(4, task.S32(4) & -65536);
        task.Set32(0, task.S32(0) & -65536);
        task.Set32(8, task.S32(8) & -65536);
        JumpGeometry(task, out int heading, out int distance, out int height);
        task.Set32(24, frames != 0 ? (distance << 16) / frames : 0);
        if (frames != 0) task.Set32(16, task.S32(16) + ((height << 16) - task.S32(4)) / frames);
        JumpHeading(task, heading);
        Motion(task, true);
    }

    /// <summary>
    /// Speed from a signed operand in 16ths, FrameSkip and +130. Example operand 4, FrameSkip 0,
    /// +130 at 4096: 64, shifted left by 8 to 16384.
    /// </summary>
    private int Speed(BattleEffectTask task, byte operand)
    {
        int speed = (sbyte)operand << 4;
        speed *= FrameSkip + 1;
        speed *= task.S16(130);
        if (speed < 0) speed += 4095;
        return speed >> 12 << 8;
    }

    /// <summary>
    /// Splits speed +24, divided by TimeFactor / 256, into x and z velocity from heading +50; z is
    /// negated.
    /// </summary>
    internal void Velocity(BattleEffectTask task)
    {
        int speed = task.S32(24) >> 4 << 8;
        speed /= Math.Max(1, task.TimeFactor);
        int heading = task.S16(50);
        task.Set32(12, (BattlingMath.Cos(heading) >> 2) * speed >> 6);
        task.Set32(20, -((BattlingMath.Sin(heading) >> 2) * speed) >> 6);
    }

    /// <summary>
    /// Sets +44 and all three object scales, marks the rotation for rebuilding and tells the host.
    /// </summary>
    internal void SetScale(BattleEffectTask task, int scale)
    {
        task.Set16(44, scale);
        task.SetObject16(6, scale);
        task.SetObject16(8, scale);
        task.SetObject16(10, scale);
        task.Set32(60, task.U32(60) | 0x10000000u);
        Host.Drew(task);
    }

    /// <summary>
    /// Attaches a set; a set other than the current one asks Compose to reload pictures. With
    /// OverlayStep, sets without picture sheets draw from (768, 256), sheet sets from the origin at
    /// bytes 14 and 16 of the travel record, and a sheet set without that record throws.
    /// </summary>
    internal void AttachSet(BattleEffectTask task, SpriteBank @set)
    {
        if (@set == null) return;
        if (!ReferenceEquals(@set, task.Attached ?? task.Primary))
        {
            task.Set32(60, task.U32(60) | 0x40000000u);
            task.Attached = @set;
        }
        if (!OverlayStep) return;
        if (!@set.SheetPictures)
        {
            task.Place.Origin = (768, 256);
            return;
        }
        byte[] travel = task.Travel;
        if (travel != null)
        {
            task.Place.Origin = (BinaryPrimitives.ReadInt16LittleEndian(travel.AsSpan(14)), BinaryPrimitives.ReadInt16LittleEndian(travel.AsSpan(16)));
            return;
        }
        throw new BattleEffectException("Sprite task " + task.Name + " attaches a sheet set in a battle (800222bc), which reads the picture origin from its +7c record, and the task has none.");
    }

    /// <summary>
    /// Starts an animation. Negative numbers use the alternate set, non-negative the primary set;
    /// +176 bit 0x400 records whether a non-primary set is attached. The module of the frame set is
    /// noted, the program loaded, and Direction reselects the view for the current facing.
    /// </summary>
    public void StartAnimation(BattleEffectTask task, int animation)
    {
        if (task.Animations == null)
        {
            task.Cursor = -1;
            return;
        }
        SpriteBank attached = task.Attached ?? task.Primary;
        task.Set32(176, attached != null && !ReferenceEquals(attached, task.Primary) ? task.U32(176) | 0x400u : task.U32(176) & ~0x400u);
        if (task.SetRecordOf != null)
        {
            SpriteBank wanted = animation < 0 ? task.Alternate : task.Primary;
            if (wanted != null && !ReferenceEquals(wanted, attached))
            {
                throw new BattleEffectException($"Sprite task {task.Name} attaches another set (animation {animation}) while its +24 is the set record of {task.SetRecordOf.Name} (fb, 800b9814): 800222bc would rebuild that shared record; not modelled.");
            }
        }
        AttachSet(task, animation < 0 ? task.Alternate : task.Primary);
        if (OverlayStep)
        {
            if (animation < 0)
            {
                SpriteBank current = task.Attached ?? task.Primary;
                if (current != null && !current.SheetPictures) task.Place.Origin = (768, 256);
            }
            else
            {
                byte[] travel = task.Travel ?? throw new BattleEffectException($"Sprite task {task.Name} starts animation {animation} in a battle (800245d8), which takes the picture origin from its +7c record, and the task has none.");
                task.Place.Origin = (BinaryPrimitives.ReadInt16LittleEndian(travel.AsSpan(14)), BinaryPrimitives.ReadInt16LittleEndian(travel.AsSpan(16)));
            }
        }
        var (bank, header) = task.Animations(animation);
        task.Animation = animation;
        task.OnAlternate = animation < 0;
        NoteAttach(task.FrameSet);
        task.Set32(64, task.U32(64) | 0x100000u);
        Start(task, bank, header);
        Direction(task, task.S16(128));
    }

    /// <summary>
    /// Holds the running step so the frame suspends after it; only valid inside a Step within the
    /// task loop.
    /// </summary>
    private void HoldStep()
    {
        if (_inTaskLoop && _stepDepth >= 1)
        {
            _stepHeld = true;
            return;
        }
        WarpOutsideFrame++;
    }

    /// <summary>
    /// Called while a screen warp holds the frame: ticks it until it runs out, then after three
    /// more calls restores the kept VRAM blocks, clears a 320x448 area and drops the warp, which
    /// lets Frame resume.
    /// </summary>
    public void HoldFrame()
    {
        var warp = ScreenWarp ?? throw new BattleEffectException("The battle frame is held without a screen warp.");
        if (warp.FramesLeft > 0)
        {
            warp.Tick();
            return;
        }
        warp.After++;
        if (warp.After < 3) return;
        for (int i = 0; i < BattleScreenWarp.Kept.Length; i++)
        {
            UploadVram?.Invoke(BattleScreenWarp.Kept[i].Item1, BattleScreenWarp.Kept[i].Item2, 64, 256, warp.KeptWords[i]);
        }
        ClearVram?.Invoke(0, 0, 320, 448);
        ScreenWarp = null;
    }

    /// <summary>
    /// Like Velocity but from +24 &gt;&gt; 3 without the time factor, used by jumps.
    /// </summary>
    private static void JumpHeading(BattleEffectTask task, int heading)
    {
        task.Set16(50, heading);
        int speed = task.S32(24) >> 3;
        task.Set32(12, (BattlingMath.Cos((short)heading) >> 1) * speed >> 8);
        task.Set32(20, -((BattlingMath.Sin((short)heading) >> 1) * speed) >> 8);
    }

    /// <summary>
    /// Keeps the current horizontal speed and solves vertical velocity from gravity, distance and
    /// the height to rise; zero distance or speed throws.
    /// </summary>
    private void JumpTo(BattleEffectTask task, int at)
    {
        JumpGeometry(task, out int heading, out int distance, out int height);
        int rise = (height << 16) - task.S32(4) >> 16;
        int speed = task.S32(24) >> 11;
        if (distance == 0 || speed == 0)
        {
            throw new BattleEffectException($"Battle effect 88 at 0x{at:x} (task {task.Name}): a jump with distance {distance} and speed +18 >> 11 = {speed} divides by zero (800ba70c / 800ba72c).");
        }
        task.Set32(16, (-task.S32(28) * distance << 4) / speed + task.S32(24) * rise / distance);
        JumpHeading(task, heading);
    }

    private static void RegisterLateOpcodes()
    {
        // Jumps toward the destination, keeping horizontal speed.
        Register((vm, task, at, o) =>
        {
            vm.JumpTo(task, at);
            return Exit.Advance;
        }, 0x88);

        Register((vm, task, at, o) =>
        {
            // Waits for button bit 256. The wait is set even when it advances, so the next
            // instruction runs on the following tick.
            task.Wait = 1;
            if ((vm.HeldButtons & 256) == 0) return Exit.Stop;
            return Exit.Advance;
        }, 0x9E);

        for (int variant = 0; variant < 4; variant++)
        {
            // Subs 0x5B..0x5E set (even variant) or add to (odd variant, from 0x5D) three object
            // words at offset 68 or 76 from a block of three signed words.
            int @field = (variant & 1) == 0 ? 68 : 76;
            bool @add = variant >= 2;
            RegisterSub((vm, task, at, o) =>
            {
                int block = o.At + o.S16(0);
                byte[] data = o.Data;
                for (int i = 0; i < 3; i++)
                {
                    int value = (short)(data[block + i * 2] | data[block + i * 2 + 1] << 8);
                    task.SetObject16(@field + i * 2, @add ? task.ObjectS16(@field + i * 2) + value : value);
                }
            }, 0x5B + variant);
        }

        RegisterSub((vm, task, at, o) =>
        {
            if (task.SoundSet != null) vm.Host.Sound(task, task.SoundSet, o[0] | o[1] << 8, 0x80039EC4u);
        }, 0x52);

        RegisterSub((vm, task, at, o) =>
        {
            // Module drawing routines run only when the loaded module's digest matches the
            // constant for that routine.
            if (vm.ModuleIdentity() != StretchModule)
            {
                throw new BattleEffectException($"Battle effect c3 24 on {task.Name} calls 801fc7b0 of module {vm.ModuleLoaded}, whose code is not module 4's (the routine at that address is not ported).");
            }
            task.SpeedWord |= 32u;
            vm.StartModuleDrawing(task, new BattleStretchDrawing(task), "stretch");
        }, 0x24);

        RegisterSub((vm, task, at, o) =>
        {
            if (vm.ModuleIdentity() != WarpModule)
            {
                throw new BattleEffectException($"Battle effect c3 54 on {task.Name} calls 801fc898 of module {vm.ModuleLoaded}, whose code is not module 6's (the routine at that address is not ported).");
            }
            var store = vm.StoreVram ?? throw new BattleEffectException("Battle effect c3 54 on " + task.Name + " keeps VRAM rectangles (StoreImage 800448f8), and the interpreter has no VRAM owner.");
            // Keeps the blocks the warp will overwrite, then copies the captured display, with bit
            // 15 set on each pixel, to (704, 256) before holding the frame.
            var warp = new BattleScreenWarp(vm.ModuleByte(3604) != 0)
            {
                KeptWords = Array.ConvertAll(BattleScreenWarp.Kept, kept => store(kept.Item1, kept.Item2, 64, 256)),
            };
            ushort[] display = vm.CaptureDisplay?.Invoke();
            if (display != null)
            {
                for (int i = 0; i < display.Length; i++) display[i] |= 0x8000;
                vm.UploadVram?.Invoke(704, 256, 320, 224, display);
            }
            vm.ScreenWarp = warp;
            vm.CountModule("warp");
            vm.HoldStep();
        }, 0x54);

        RegisterSub((vm, task, at, o) =>
        {
            if (vm.ModuleIdentity() != TrailModule)
            {
                throw new BattleEffectException($"Battle effect c3 25 on {task.Name} calls 801fc6fc of module {vm.ModuleLoaded}, whose code is not module 5's (the routine at that address is not ported).");
            }
            task.SpeedWord |= 32u;
            vm.StartModuleDrawing(task, new BattleTrailDrawing(task, task.S32(0), task.S32(4), task.S32(8)), "trail");
        }, 0x25);
    }

    /// <summary>
    /// The module number is bits 6-11 of the set's first animation table word; 0 leaves
    /// ModuleWanted unchanged.
    /// </summary>
    public void NoteAttach(SpriteBank @set)
    {
        if (@set == null) return;
        int module = @set.U16(@set.AnimationTable) >> 6 & 63;
        if (module != 0) ModuleWanted = module;
    }

    /// <summary>
    /// Loads the wanted module when it changed; module 0 unloads it.
    /// </summary>
    public void LoadModule()
    {
        if (ModuleWanted == ModuleLoaded) return;
        ModuleLoaded = ModuleWanted;
        _module = ModuleLoaded == 0
            ? null
            : (ModuleFile ?? throw new BattleEffectException($"Battle module {ModuleLoaded} is due (800beb04) and the interpreter has no module files."))(ModuleLoaded);
    }

    private int ModuleByte(int offset) =>
        (_module ?? throw new BattleEffectException("A battle module's data is read while no module is loaded at 801fc000 (800591b2 = 0)."))[offset];

    private string ModuleIdentity() =>
        Convert.ToHexString(SHA256.HashData(_module ?? throw new BattleEffectException("A battle module routine is called while no module is loaded at 801fc000 (800591b2 = 0)."))).ToLowerInvariant();

    private static void RegisterModules()
    {
        RegisterSub((vm, task, at, o) =>
        {
            int block = o.At + o.S16(0);
            byte[] data = o.Data;
            if (vm.ModuleIdentity() != WaveModule)
            {
                throw new BattleEffectException($"Battle effect f9 19 on {task.Name} calls 801fc53c of module {vm.ModuleLoaded}, whose code is not module 2's wave (the routine at that address is not ported).");
            }
            var wave = new BattleWaveDrawing(task, data[block] << 4, data[block + 1], (sbyte)data[block + 2] << 3, data[block + 3] << 3, (sbyte)data[block + 4] << 3, data[block + 5]);
            vm.StartModuleDrawing(task, wave, "wave");
        }, 0x19);
    }

    /// <summary>
    /// Wraps a module drawing in a child task with no program; FrameRun ends it when the drawing's
    /// Tick returns true.
    /// </summary>
    private void StartModuleDrawing(BattleEffectTask parent, BattleModuleDrawing drawing, string name)
    {
        var task = new BattleEffectTask
        {
            Name = $"{parent.Name}/module {ModuleLoaded} {name}",
            Parent = parent,
            Ticker = BattleEffectTicker.ModuleDrawing,
            ModuleDrawing = drawing,
        };
        parent.Children.Add(task);
        Add(task);
        CountModule(name);
        Host.Spawned(task);
    }

    public int ModuleDrawingsStarted { get; private set; }

    private void CountModule(string name)
    {
        ModuleDrawingsStarted++;
        ModuleKinds.TryGetValue(name, out int count);
        ModuleKinds[name] = count + 1;
    }

    /// <summary>
    /// Counted tasks, less one when the other objects hold an allowed task.
    /// </summary>
    public int PendingTasks => CountedTasks - (Objects != null && Objects.HoldsAllowedTask ? 1 : 0);

    public int CountWindow => CountTasks ? _countWindow : 0;

    /// <summary>
    /// Resets the count and advances the window, so tasks counted in earlier windows can be told
    /// apart by CountWindow.
    /// </summary>
    public void OpenTaskCount()
    {
        CountedTasks = 0;
        CountTasks = true;
        _countWindow++;
    }

    public void CloseTaskCount()
    {
        CountedTasks = 0;
        CountTasks = false;
        _countWindow++;
    }

    /// <summary>
    /// Every task gets a new serial; newer tasks run earlier in PassOrder.
    /// </summary>
    public void Add(BattleEffectTask task)
    {
        if (CountTasks)
        {
            task.Counted = true;
            task.CountWindow = _countWindow;
            CountedTasks++;
        }
        task.Serial = NextSerial();
        Tasks.Add(task);
    }

    private void Uncount(BattleEffectTask task)
    {
        if (!task.Counted) return;
        task.Counted = false;
        CountedTasks--;
    }

    /// <summary>
    /// Computes a point for 0xBC by kind (low 6 bits) and either places the task there or, with bit
    /// 6, sets it as destination. Unless a kind turns it off, +60 bit 0x1000000 transforms the
    /// point into camera space with the view matrix and shake.
    /// </summary>
    private void Place(BattleEffectTask task, int at, int n)
    {
        // Averages two 16.16 values and returns the integer part, rounding toward zero: (a + b) >>
        // 17.
        static int Half(int sum) => sum + (sum >>> 31) >> 17;
        BattleEffectTask Need(BattleEffectTask sprite, string what) => Require(sprite, what, task, at, n);
        int kind = n & 63;
        bool cameraSpace = (task.U32(60) & 0x1000000u) != 0;
        (int X, int Y, int Z) point;
        switch (kind)
        {
            case 0:
                point = Position(Need(task.Target, "its target (+74)"));
                break;
            case 1:
                point = Position(Need(Actor, "the actor (800c3e1c)"));
                break;
            case 2:
                point = Mean(task, at, n, false);
                break;
            case 3:
                var actor = Need(Actor, "the actor (800c3e1c)");
                point = (Half(actor.S32(0) + task.S32(0)), Half(actor.S32(4) + task.S32(4)), Half(actor.S32(8) + task.S32(8)));
                break;
            case 4:
                point = Mean(task, at, n, true);
                break;
            case 6:
            case 7:
                var camera = Camera ?? throw new BattleEffectException($"Battle effect bc {n:x2} at 0x{at:x} (task {task.Name}) reads a camera controller but the interpreter has no battle camera.");
                var controller = kind == 6 ? camera.EyeController : camera.TargetController;
                point = (controller.Item1 >> 16, controller.Item2 >> 16, controller.Item3 >> 16);
                break;
            case 8:
                point = Anchor(task, at, n, Need(task.Target, "its target (+74)"), 2);
                break;
            case 9:
                point = Anchor(task, at, n, Need(task.Target, "its target (+74)"), 1);
                break;
            case 10:
                point = Anchor(task, at, n, Need(task.Target, "its target (+74)"), 3);
                break;
            case >= 11 and <= 17:
                point = Anchor(task, at, n, Need(task.Parent, "its parent (+70)"), kind - 10);
                break;
            case >= 18 and <= 21:
                point = Raised(Need(task.Target, "its target (+74)"), kind - 18);
                break;
            case 22:
                var parent = task.Parent;
                point = parent != null ? Position(parent) : (0, 0, 0);
                cameraSpace = false;
                break;
            case 23:
                // Kind 23 is derived from the geometry offset: (160, 164) gives (0, -104) before
                // the task's own depth.
                point = ((160 - GeomOffset.Item1) * 2, (112 - GeomOffset.Item2) * 2, task.S16(10));
                cameraSpace = false;
                break;
            case 24:
                point = Position(task);
                cameraSpace = false;
                break;
            case >= 25 and <= 31:
                point = Anchor(task, at, n, Need(Actor, "the actor (800c3e1c)"), kind - 24);
                break;
            case >= 32 and <= 35:
                point = Raised(Need(Actor, "the actor (800c3e1c)"), kind - 32);
                break;
            case 36:
                // Kinds 36 and 37 set or clear KeepOnRelease and leave the position unchanged.
                task.KeepOnRelease = true;
                point = Position(task);
                cameraSpace = false;
                break;
            case 37:
                task.KeepOnRelease = false;
                point = Position(task);
                cameraSpace = false;
                break;
            case 38:
                var (homeX, homeZ) = Host.Home(task.Slot);
                point = (homeX, 0, homeZ);
                break;
            default:
                throw new BattleEffectException($"Battle effect bc {n:x2} at 0x{at:x} (task {task.Name}): case {kind:x} of 800185a8 leaves the point unset.");
        }
        int x = point.X, y = point.Y, z = point.Z;
        if (cameraSpace)
        {
            var camera = Camera ?? throw new BattleEffectException($"Battle effect bc {n:x2} at 0x{at:x} (task {task.Name}) places a camera-space drawing but the interpreter has no battle camera.");
            GteMatrix view = camera.View();
            BattlePoint shake = camera.ShakeOffset;
            x = (short)(RotateRow(view.M11, view.M12, view.M13, point) + view.TX + shake.X);
            y = (short)(RotateRow(view.M21, view.M22, view.M23, point) + view.TY + shake.Y);
            z = (short)(RotateRow(view.M31, view.M32, view.M33, point) + view.TZ + shake.Z);
        }
        if ((n & 64) != 0)
        {
            SetDestination(task, x, y, z);
            return;
        }
        task.Set32(0, (short)x << 16);
        task.Set32(4, (short)y << 16);
        task.Set32(8, (short)z << 16);
    }

    /// <summary>
    /// Average 16.16 position of Targets, optionally with the task itself, as integer units; an
    /// empty set throws.
    /// </summary>
    private (int, int, int) Mean(BattleEffectTask task, int at, int n, bool withTask)
    {
        long sumX = 0;
        long sumY = 0;
        long sumZ = 0;
        int count = 0;
        foreach (var target in Targets)
        {
            sumX += target.S32(0);
            sumY += target.S32(4);
            sumZ += target.S32(8);
            count++;
        }
        if (withTask)
        {
            sumX += task.S32(0);
            sumY += task.S32(4);
            sumZ += task.S32(8);
            count++;
        }
        if (count == 0)
        {
            throw new BattleEffectException($"Battle effect bc {n:x2} at 0x{at:x} (task {task.Name}): the target list 800d363c is empty (a division by zero).");
        }
        int x = (int)sumX / count;
        int y = (int)sumY / count;
        int z = (int)sumZ / count;
        return (x >> 16, y >> 16, z >> 16);
    }

    /// <summary>
    /// Point of subgroup group on a sprite's current frame, mirrored and scaled by +44; non-sprite
    /// modes use the plain position.
    /// </summary>
    private static (int, int, int) Anchor(BattleEffectTask task, int at, int n, BattleEffectTask sprite, int group)
    {
        if ((sprite.U32(60) & 3u) != 1u) return (sprite.S16(2), sprite.S16(6), sprite.S16(10));
        var groups = sprite.FrameSet?.Subgroups(sprite.Frame) ?? new (int, int, int)[8];
        int x = groups[group].Item1;
        int y = groups[group].Item2;
        if ((sprite.SpeedWord & 4u) != 0) x = -x;
        int scale = sprite.S16(44);
        int dx = x * scale;
        if (dx < 0) dx += 4095;
        dx >>= 12;
        int dy = y * scale;
        if (dy < 0) dy += 4095;
        dy >>= 12;
        return ((short)(dx + sprite.S16(2)), (short)(dy + sprite.S16(6)), sprite.S16(10));
    }

    /// <summary>
    /// Point above a sprite by its composed extents: 0 top, 1 midway, 2 bottom, 3 half the bottom.
    /// Example top 40, bottom 10: rises 40, 25, 10 and 5.
    /// </summary>
    private static (int, int, int) Raised(BattleEffectTask sprite, int which)
    {
        int y = sprite.S16(6);
        int top = sprite.U16(54);
        int bottom = sprite.U16(56);
        int rise = which switch
        {
            0 => top,
            1 => top - (top - bottom) / 2,
            2 => bottom,
            _ => bottom - (bottom >> 1),
        };
        return (sprite.S16(2), (short)(y - rise), sprite.S16(10));
    }

    private static void RegisterRibbon()
    {
        // Sub 1 attaches a ribbon drawing child that reads the local o[0]; sub 2 ends the first
        // live ribbon child.
        RegisterSub((vm, task, at, o) =>
        {
            task.MakeSubgroupTable();
            var ribbon = new BattleRibbonDrawing(task, task, Local(task, o[0]));
            var child = new BattleEffectTask
            {
                Name = task.Name + "/ribbon",
                Parent = task,
                Ticker = BattleEffectTicker.ModuleDrawing,
                ModuleDrawing = ribbon,
            };
            task.Children.Add(child);
            vm.Add(child);
            vm.Host.Spawned(child);
        }, 1);

        RegisterSub((vm, task, at, o) =>
        {
            foreach (var child in task.Children)
            {
                if (!child.Released && child.ModuleDrawing is BattleRibbonDrawing)
                {
                    vm.EndTask(child);
                    return;
                }
            }
        }, 2);
    }

    /// <summary>
    /// Flips the draw buffer, rebuilds matrices of model objects of types 2, 7 and 15 without a
    /// custom draw routine, lights type 7 TMDs, then draws every live module drawing.
    /// </summary>
    private void DrawModelMatrices()
    {
        DrawBuffer ^= 1;
        foreach (var task in Tasks)
        {
            if (task.Released || task.Model == null || (task.U32(60) & 3u) != 2u || task.DrawRoutine != 0) continue;
            int type = (int)(task.U32(64) >> 13) & 15;
            if (type == 2 || type == 7 || type == 15)
            {
                RebuildObjectMatrix(task);
                if (type == 7 && task.ModelKind == SpriteModelKind.Tmd) LightPackets(task);
            }
        }
        foreach (var task in Tasks)
        {
            if (!task.Released) task.ModuleDrawing?.Draw();
        }
    }

    /// <summary>
    /// Decodes the first object of a TMD once per bank and offset.
    /// </summary>
    internal TmdObject TmdOf(BattleEffectTask task)
    {
        var key = (task.Model, task.ModelAt);
        if (!_tmds.TryGetValue(key, out var tmd))
        {
            _tmds[key] = tmd = PsxTmd.Decode(task.Model, task.ModelAt)[0];
        }
        return tmd;
    }

    /// <summary>
    /// Lights this buffer's packet colours only when +64 bit 2 is set; otherwise records the
    /// colours as unknown.
    /// </summary>
    private void LightPackets(BattleEffectTask task)
    {
        if (StaticLights is not BattleModelPackets.StaticLights lights) return;
        TmdObject tmd = TmdOf(task);
        int buffer = DrawBuffer;
        byte[] colours = task.PacketColours[buffer] ??= BattleModelPackets.Prepared(tmd);
        if ((task.U32(64) & 2u) == 0)
        {
            task.PacketLightsUnknown[buffer] = true;
            return;
        }
        var state = BattleModelPackets.Lights(lights, task);
        BattleModelPackets.Light(tmd, colours, in state);
        task.PacketLightsUnknown[buffer] = false;
    }

    /// <summary>
    /// Rebuilds rotation when +60 bit 0x10000000 is set and clears it, then writes the integer
    /// position as translation at object offsets 32-40.
    /// </summary>
    public static void RebuildObjectMatrix(BattleEffectTask task)
    {
        byte[] block = task.Object;
        if ((task.U32(60) & 0x10000000u) != 0)
        {
            ObjectRotation(task);
            task.Set32(60, task.U32(60) & ~0x10000000u);
        }
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(32), task.S16(2));
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(36), task.S16(6));
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(40), task.S16(10));
    }

    public static void ObjectRotation(BattleEffectTask task)
    {
        byte[] block = task.Object;
        void Put(int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(at), (short)value);
        GteMatrix m = ObjectRotationMatrix(task);
        Put(12, m.M11);
        Put(14, m.M12);
        Put(16, m.M13);
        Put(18, m.M21);
        Put(20, m.M22);
        Put(22, m.M23);
        Put(24, m.M31);
        Put(26, m.M32);
        Put(28, m.M33);
    }

    public static GteMatrix ObjectMatrix(BattleEffectTask task) =>
        new GteMatrix(task.ObjectS16(12), task.ObjectS16(14), task.ObjectS16(16), task.ObjectS16(18), task.ObjectS16(20),
            task.ObjectS16(22), task.ObjectS16(24), task.ObjectS16(26), task.ObjectS16(28), 0, 0, 0);

    /// <summary>
    /// Rotation from the three object angles with the three object scales, either scaling rows (+64
    /// bit 0 clear) or multiplying by a scale matrix (bit 0 set, by sub 0x48). A non-zero +58
    /// &gt;&gt; 1 then scales all three axes evenly.
    /// </summary>
    private static GteMatrix ObjectRotationMatrix(BattleEffectTask task)
    {
        var rotation = default(BattlingMatrix);
        BattlingMath.RotMatrix(task.ObjectS16(0), task.ObjectS16(2), task.ObjectS16(4), ref rotation);
        GteMatrix result;
        if ((task.U32(64) & 1u) == 0)
        {
            BattlingMath.ScaleMatrixRows(ref rotation, task.ObjectS16(6), task.ObjectS16(8), task.ObjectS16(10));
            result = new GteMatrix(rotation.M00, rotation.M01, rotation.M02, rotation.M10, rotation.M11, rotation.M12, rotation.M20, rotation.M21, rotation.M22, 0, 0, 0);
        }
        else
        {
            var scale = new GteMatrix(task.ObjectS16(6), 0, 0, 0, task.ObjectS16(8), 0, 0, 0, task.ObjectS16(10), 0, 0, 0);
            var turned = new GteMatrix(rotation.M00, rotation.M01, rotation.M02, rotation.M10, rotation.M11, rotation.M12, rotation.M20, rotation.M21, rotation.M22, 0, 0, 0);
            result = PsxGte.MulMatrix(in turned, in scale);
        }
        int uniform = task.U16(58) >> 1;
        if (uniform != 0)
        {
            var scaled = new BattlingMatrix
            {
                M00 = result.M11, M01 = result.M12, M02 = result.M13,
                M10 = result.M21, M11 = result.M22, M12 = result.M23,
                M20 = result.M31, M21 = result.M32, M22 = result.M33,
            };
            BattlingMath.ScaleMatrix(ref scaled, uniform, uniform, uniform);
            result = new GteMatrix(scaled.M00, scaled.M01, scaled.M02, scaled.M10, scaled.M11, scaled.M12, scaled.M20, scaled.M21, scaled.M22, 0, 0, 0);
        }
        return result;
    }

    /// <summary>
    /// Byte offsets, within a TMD primitive, of its vertex indices; the key is mode bits 2-4 plus
    /// 256 when flag bit 0 is clear. Three-entry lists are triangles, four-entry lists quads.
    /// </summary>
    private static int[] ShatterCorners(int key) => key switch
    {
        0 => new[] { 8, 10, 12 },
        4 => new[] { 20, 22, 24 },
        8 => new[] { 8, 10, 12, 14 },
        12 => new[] { 24, 26, 28, 30 },
        16 => new[] { 16, 18, 20 },
        20 => new[] { 28, 30, 32 },
        24 => new[] { 20, 22, 24, 26 },
        28 => new[] { 36, 38, 40, 42 },
        256 => new[] { 10, 12, 14 },
        260 => new[] { 18, 20, 22 },
        264 => new[] { 10, 12, 14, 16 },
        268 => new[] { 22, 24, 26, 28 },
        272 => new[] { 16, 22, 26 },
        276 => new[] { 18, 22, 26 },
        280 or 284 => new[] { 22, 26, 30, 34 },
        _ => null,
    };

    private static void RegisterShatter()
    {
        RegisterSub((vm, task, at, o) =>
        {
            int block = o.At + o.S16(0);
            byte[] data = o.Data;
            if (vm.ModuleIdentity() != ShatterModule)
            {
                throw new BattleEffectException($"Battle effect f9 1d on {task.Name} calls 801fc4c4 of module {vm.ModuleLoaded}, whose code is not module 3's shatter (the routine at that address is not ported).");
            }
            byte[] model = task.Model;
            if (model == null || task.ModelKind != SpriteModelKind.Tmd)
            {
                throw new BattleEffectException("Battle effect f9 1d on " + task.Name + " shatters the drawing object's TMD object (+34), and the task draws no TMD (f3).");
            }
            int gravity, speed, spread;
            // Gravity, speed and spread come from the block, scaled by +58 when set; spin and life
            // are the last two bytes.
            int raw = (sbyte)data[block + 1] << 3 | data[block];
            if (task.U16(58) != 0)
            {
                gravity = MotionScale(task, raw) << 8;
                speed = MotionScale(task, data[block + 2]) << 16;
                spread = MotionScale(task, data[block + 3]) << 16;
            }
            else
            {
                gravity = raw << 5;
                speed = data[block + 2] << 13;
                spread = data[block + 3] << 13;
            }
            vm.StartShatter(task, model, task.ModelAt, gravity, speed, spread, data[block + 4] << 4, data[block + 5] << 2);
            // The model is taken off the task once its pieces belong to the shatter drawing.
            task.Model = null;
            task.ModelAt = -1;
            vm.Host.Drew(task);
        }, 0x1D);
    }

    /// <summary>
    /// Shifts a TMD's vertex coordinates left by shift once; flag 0x8000 at object header + 24
    /// records that it was done, and false means nothing changed.
    /// </summary>
    internal bool ScaleTmdVertices(byte[] bank, int tmd, int shift)
    {
        int header = tmd + 12;
        if (header < 0 || header + 28 > bank.Length)
        {
            throw new BattleEffectException($"800b1ea0: the TMD object at 0x{header:x} is outside its bank (0x{bank.Length:x} bytes).");
        }
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(bank.AsSpan(header + 24));
        if ((flags & 0x8000u) != 0) return false;
        BinaryPrimitives.WriteUInt32LittleEndian(bank.AsSpan(header + 24), flags | 0x8000u);
        int vertices = header + BinaryPrimitives.ReadInt32LittleEndian(bank.AsSpan(header));
        int count = BinaryPrimitives.ReadInt32LittleEndian(bank.AsSpan(header + 4));
        if (count == 0) return true;
        if (count < 0 || vertices < 0 || vertices + count * 8 > bank.Length)
        {
            throw new BattleEffectException($"800b1ea0: the TMD object at 0x{header:x} has {count} vertices at 0x{vertices:x}, outside its bank (0x{bank.Length:x} bytes).");
        }
        for (int v = 0; v < count; v++)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                Span<byte> value = bank.AsSpan(vertices + v * 8 + axis * 2);
                BinaryPrimitives.WriteInt16LittleEndian(value, (short)(BinaryPrimitives.ReadInt16LittleEndian(value) << shift));
            }
        }
        return true;
    }

    /// <summary>
    /// Breaks every TMD primitive into a piece: its centre is the mean of its corners, corners are
    /// stored relative to it, and it flies outward along the direction from the model origin to the
    /// centre at speed plus a random spread, spinning randomly and falling under gravity. Current
    /// packet colours are copied so the pieces keep their lit colours.
    /// </summary>
    private void StartShatter(BattleEffectTask task, byte[] model, int modelAt, int gravity, int speed, int spread, int spin, int life)
    {
        int Read32(int at) => BinaryPrimitives.ReadInt32LittleEndian(model.AsSpan(at));
        ushort Read16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(model.AsSpan(at));
        var atan = Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c) for the shatter (800c0828).");
        int header = modelAt + 12;
        int vertices = header + Read32(header);
        int primitives = header + Read32(header + 16);
        int count = Read32(header + 20);
        if (count < 0 || count > 65536 || primitives < 0 || primitives >= model.Length)
        {
            throw new BattleEffectException($"Battle effect f9 1d on {task.Name}: the TMD at 0x{modelAt:x} has {count} primitives at 0x{primitives:x}, outside its bank.");
        }
        var drawing = new BattleShatterDrawing(task, model, modelAt, task.Object.AsSpan(12, 32).ToArray(), count, life);
        drawing.Colours = (byte[])task.PacketColours[0]?.Clone() ?? BattleModelPackets.Prepared(TmdOf(task));
        drawing.ColoursUnknown = task.PacketLightsUnknown[0];
        drawing.BuffersDiffer = !(task.PacketColours[0] ?? drawing.Colours).SequenceEqual(task.PacketColours[1] ?? BattleModelPackets.Prepared(TmdOf(task)));
        int primitive = primitives;
        for (int k = 0; k < count; k++)
        {
            int flag = model[primitive + 2];
            int mode = model[primitive + 3];
            drawing.Modes[k] = (byte)mode;
            int[] corners = ShatterCorners(mode & 28 | (flag & 1 ^ 1) << 8) ?? throw new BattleEffectException($"Battle effect f9 1d on {task.Name}: TMD primitive {k} (flag {flag:x2}, mode {mode:x2}) is not one 801fc4c4 shatters (it would reuse the previous corners).");
            int[] points = new int[4];
            short Axis(int corner, int axis) => (short)Read16(points[corner] + axis * 2);
            for (int corner = 0; corner < 4; corner++)
            {
                // Triangles repeat their last corner as the fourth.
                points[corner] = vertices + Read16(primitive + corners[Math.Min(corner, corners.Length - 1)]) * 8;
            }
            var centre = new short[3];
            for (int axis = 0; axis < 3; axis++)
            {
                int sum = (short)(Axis(0, axis) + Axis(1, axis) + Axis(2, axis) + (corners.Length == 4 ? Axis(3, axis) : 0));
                centre[axis] = (short)(corners.Length == 4
                    ? (sum < 0 ? sum + 3 : sum) >> 2
                    : (int)(sum * 1431655766L >> 32) - (sum >> 31));
            }
            for (int corner = 0; corner < 4; corner++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    drawing.Set16(k, 52 + corner * 8 + axis * 2, Axis(corner, axis) - centre[axis]);
                }
            }
            for (int axis = 0; axis < 3; axis++)
            {
                drawing.Set32(k, 16 + axis * 4, centre[axis] << 16);
            }
            int extra = (Host.Random() & 255) * spread;
            extra = (extra < 0 ? extra + 255 : extra) >> 8;
            int cx = centre[0];
            int cy = centre[1];
            int cz = centre[2];
            int flat = BattlingMath.SquareRoot0(cx * cx + cz * cz);
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(0, atan.Atan2(cz, cx), atan.Atan2(cy, flat), ref rotation);
            var push = default(BattlingVector);
            push.X = speed + extra;
            BattlingMath.Apply(in rotation, in push, out BattlingVector velocity);
            drawing.Set32(k, 32, velocity.X);
            drawing.Set32(k, 36, velocity.Y);
            drawing.Set32(k, 40, velocity.Z);
            drawing.Set16(k, 0, 0);
            drawing.Set16(k, 2, 0);
            drawing.Set16(k, 4, 0);
            for (int axis = 0; axis < 3; axis++)
            {
                int roll = (Host.Random() & 255) * spin;
                int amount = (roll < 0 ? roll + 255 : roll) >> 8;
                drawing.Set16(k, 8 + axis * 2, amount - amount / 2);
            }
            drawing.Set32(k, 48, gravity);
            // The next primitive starts after (length byte + 1) words.
            primitive += (model[primitive + 1] + 1) * 4;
        }
        var shatter = new BattleEffectTask
        {
            Name = task.Name + "/module 3 shatter",
            Ticker = BattleEffectTicker.ModuleDrawing,
            ModuleDrawing = drawing,
        };
        Add(shatter);
        CountModule("shatter");
        Host.Spawned(shatter);
    }

    private static void RegisterAimAndPins()
    {
        RegisterSub((vm, task, at, o) =>
        {
            // Sub 0x1C points the velocity at the destination with yaw and pitch, keeping speed
            // +24.
            var atan = vm.Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c).");
            int dx = task.S16(160) - task.S16(2);
            int dy = task.S16(162) - task.S16(6);
            int dz = task.S16(164) - task.S16(10);
            int flat = BattlingMath.SquareRoot0((short)dx * (short)dx + (short)dz * (short)dz);
            short yaw = (short)-atan.Atan2(dz, dx);
            short pitch = (short)atan.Atan2(dy, flat);
            task.Set16(50, yaw);
            short speed = (short)(task.S32(24) << 9 >> 16);
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(0, yaw, pitch, ref rotation);
            task.Set32(12, (int)((long)rotation.M00 * speed >> 12) << 7);
            task.Set32(16, (int)((long)rotation.M10 * speed >> 12) << 7);
            task.Set32(20, (int)((long)rotation.M20 * speed >> 12) << 7);
        }, 0x1C);

        RegisterSub((vm, task, at, o) =>
        {
            var target = task.Target ?? throw new BattleEffectException($"Battle effect sub 41 at 0x{at:x} (task {task.Name}) has no target (+74).");
            var actor = vm.Actor ?? throw new BattleEffectException($"Battle effect sub 41 at 0x{at:x} (task {task.Name}): no actor (800c3e1c).");
            // The camera-framing subs pass slot bit masks to the host.
            vm.Host.FrameCamera(1 << target.Slot | 1 << actor.Slot);
        }, 0x41);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.FrameCamera(1 << (vm.Actor ?? throw new BattleEffectException($"Battle effect sub 06 at 0x{at:x} (task {task.Name}): no actor (800c3e1c).")).Slot);
        }, 6);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.FrameCamera(1 << (task.Target ?? throw new BattleEffectException($"Battle effect sub 07 at 0x{at:x} (task {task.Name}) has no target (+74).")).Slot);
        }, 7);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.FrameCamera(1 << (vm.Actor ?? throw new BattleEffectException($"Battle effect sub 55 at 0x{at:x} (task {task.Name}): no actor (800c3e1c).")).Slot | vm.TargetMask);
        }, 0x55);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.FrameCamera(vm.TargetMask);
        }, 0x65);

        RegisterSub((vm, task, at, o) =>
        {
            var target = task.Target ?? throw new BattleEffectException($"Battle effect sub 03 at 0x{at:x} (task {task.Name}) has no target (+74).");
            // Pins the target so its subgroup o[0] >> 4 sits on this task's subgroup o[0] & 15; a
            // pin that cannot continue is dropped at once.
            var pin = new Pin(task, target, o[0] & 15, o[0] >> 4, task.Animation);
            vm._pins.Add(pin);
            if (!vm.TickPin(pin)) vm._pins.Remove(pin);
        }, 3);

        RegisterSub((vm, task, at, o) =>
        {
            vm._pins.Clear();
        }, 4);

        Register((vm, task, at, o) =>
        {
            // Puts the task one unit above ground and jumps it to beside the target, offset by the
            // scaled operand on the side its mirror bit selects.
            var target = task.Target ?? throw new BattleEffectException($"Battle effect c2 at 0x{at:x} (task {task.Name}) has no target (+74).");
            task.Set32(4, task.S16(132) - 1 << 16);
            int offset = (sbyte)o[0] * task.S16(44);
            if (offset < 0) offset += 4095;
            offset >>= 12;
            if ((task.SpeedWord & 4u) == 0) offset = -offset;
            SetDestination(task, target.S16(2) + offset, 0, target.S16(10));
            vm.AimJump(task);
            return Exit.Advance;
        }, 0xC2);
    }

    private static void RegisterFacingAndMotion()
    {
        Register((vm, task, at, o) =>
        {
            // Once landed, stops the task and turns it and its target to face each other.
            if (task.S16(6) < task.S16(132))
            {
                task.Wait = 1;
                return Exit.Stop;
            }
            var target = task.Target ?? throw new BattleEffectException($"Battle effect 97 at 0x{at:x} (task {task.Name}) has no target (+74).");
            task.Set32(24, 0);
            vm.Velocity(task);
            int toward = vm.Angle(task.S16(2), task.S16(10), target.S16(2), target.S16(10));
            vm.SetHeading(task, (short)toward);
            vm.Direction(task, (short)toward);
            int back = vm.Angle(target.S16(2), target.S16(10), task.S16(2), task.S16(10));
            vm.SetHeading(target, (short)back);
            vm.Direction(target, (short)back);
            return Exit.Advance;
        }, 0x97);

        Register((vm, task, at, o) =>
        {
            // Runs o[0] / (FrameSkip + 1) motion steps at once.
            int steps = o[0] / (vm.FrameSkip + 1);
            for (int i = 0; i < steps; i++) vm.Motion(task, false);
            return Exit.Advance;
        }, 0xC5);

        Register((vm, task, at, o) =>
        {
            var target = task.Target ?? throw new BattleEffectException($"Battle effect e3 at 0x{at:x} (task {task.Name}) has no target (+74).");
            // Restarts the target's program at a header in this bank, with its +175 byte set to
            // 63.
            target.Set8(175, 63);
            vm.Start(target, task.Code, at + o.S16(0));
            return Exit.Advance;
        }, 0xE3);

        Register((vm, task, at, o) =>
        {
            // Offset 0 removes the model; otherwise the TMD is attached, and tasks with a +58
            // scale get its vertices shifted left by 3 once, dropping its cached decode.
            int offset = o[0] | o[1] << 8 | (sbyte)o[2] << 16;
            if (offset == 0)
            {
                task.Model = null;
                task.ModelAt = -1;
            }
            else
            {
                int model = at + 1 + offset;
                if (model < 0 || model + 16 > task.Code.Length)
                {
                    throw new BattleEffectException($"Battle effect f3 at 0x{at:x} (task {task.Name}) names a model at 0x{model:x}, outside its bank.");
                }
                task.Model = task.Code;
                task.ModelAt = model;
                task.ModelKind = SpriteModelKind.Tmd;
                if (task.U16(58) != 0 && vm.ScaleTmdVertices(task.Code, model, 3)) vm._tmds.Remove((task.Code, model));
            }
            // Both packet colour buffers are rebuilt for the new model.
            task.PacketColours[0] = task.PacketColours[1] = null;
            task.PacketLightsUnknown[0] = task.PacketLightsUnknown[1] = false;
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xF3);

        RegisterSub((vm, task, at, o) =>
        {
            vm.CastRequest = task;
        }, 0x2F);

        RegisterSub((vm, task, at, o) =>
        {
            // Scales all velocities by o / 64: o << 2 then >> 8, so 32 halves them.
            int factor = (sbyte)o[0] << 2;
            for (int axis = 0; axis < 3; axis++)
            {
                int value = task.S32(12 + axis * 4) * factor;
                if (value < 0) value += 255;
                task.Set32(12 + axis * 4, value >> 8);
            }
        }, 0x17);

        Register((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException($"Battle effect 9b at 0x{at:x} (task {task.Name}) reads the battle camera, which the interpreter does not have.");
            if (camera.ViewRange == 0)
            {
                throw new BattleEffectException($"Battle effect 9b at 0x{at:x} (task {task.Name}): the view range 800d30b8 is 0 (a division by zero).");
            }
            // Scale from the camera's shared distance over its view range, in 4096 units.
            task.Set16(44, (camera.SharedDistance << 12) / camera.ViewRange);
            return Exit.Advance;
        }, 0x9B);

        Register((vm, task, at, o) =>
        {
            // Moves by a random distance up to o[0], scaled by +44, along a random horizontal
            // direction.
            int radius = (vm.Host.Random() & 255) * o[0] >> 8;
            radius *= task.S16(44);
            if (radius < 0) radius += 4095;
            radius >>= 12;
            int angle = vm.Host.Random();
            int cos = MotionScale(task, BattlingMath.Cos((short)angle));
            int sin = MotionScale(task, BattlingMath.Sin((short)angle));
            task.Set32(0, task.S32(0) + (cos * radius << 4));
            task.Set32(8, task.S32(8) - (sin * radius << 4));
            return Exit.Advance;
        }, 0xC0);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(60, task.U32(60) | 0x1000000u);
        }, 0x15);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(64, task.U32(64) | 1u);
        }, 0x48);

        RegisterSub((vm, task, at, o) =>
        {
            task.SpeedWord &= ~12u;
            task.Set32(60, task.U32(60) & ~24u);
            vm.Host.Drew(task);
        }, 0x53);

        RegisterSub((vm, task, at, o) =>
        {
            // Reverses heading by half a turn and negates all three velocities.
            task.Set16(50, task.U16(50) + 2048);
            for (int axis = 0; axis < 3; axis++) task.Set32(12 + axis * 4, -task.S32(12 + axis * 4));
        }, 9);

        RegisterSub((vm, task, at, o) =>
        {
            int block = o.At + o.S16(0);
            byte[] data = o.Data;
            for (int axis = 0; axis < 3; axis++)
            {
                task.Set32(axis * 4, (short)(data[block + axis * 2] | data[block + axis * 2 + 1] << 8) << 16);
            }
        }, 0x2D);

        RegisterSub((vm, task, at, o) =>
        {
            int block = o.At + o.S16(0);
            byte[] data = o.Data;
            for (int axis = 0; axis < 3; axis++)
            {
                task.Set16(160 + axis * 2, data[block + axis * 2] | data[block + axis * 2 + 1] << 8);
            }
        }, 0x2E);

        RegisterSub((vm, task, at, o) =>
        {
            vm.SetGeomOffset(160, 112);
        }, 0x31);

        RegisterSub((vm, task, at, o) =>
        {
            vm.SetGeomOffset(160, 164);
        }, 0x32);

        Register((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException("Battle effect 9d on " + task.Name + " moves the drawn camera, and the interpreter has no camera.");
            var point = new BattlePoint(task.S16(2), task.S16(6), task.S16(10));
            // Type 10 moves the drawn camera eye, any other type its target.
            if ((task.U32(64) >> 13 & 15u) == 10u) camera.Eye = point;
            else camera.Target = point;
            return Exit.Advance;
        }, 0x9D);

        Register((vm, task, at, o) =>
        {
            task.SetObject16(10, task.ObjectS16(10) + (o.S16(0) << 1));
            task.Set32(60, task.U32(60) | 0x10000000u);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0xEB);

        Register((vm, task, at, o) =>
        {
            task.Set32(0, o.S16(0) << 16);
            return Exit.Advance;
        }, 0xED);

        Register((vm, task, at, o) =>
        {
            int offset = o.S16(0) * task.S16(44);
            if (offset < 0) offset += 4095;
            // Height is ground +132 plus the scaled operand.
            task.Set32(4, task.S16(132) + (offset >> 12) << 16);
            return Exit.Advance;
        }, 0xEE);

        Register((vm, task, at, o) =>
        {
            // Toggles between primary and alternate sets.
            if (!task.OnAlternate)
            {
                task.OnAlternate = true;
                task.Set32(176, task.U32(176) | 0x400u);
            }
            else
            {
                task.OnAlternate = false;
                task.Set32(176, task.U32(176) & ~0x400u);
            }
            vm.AttachSet(task, task.FrameSet);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0x90);

        Register((vm, task, at, o) =>
        {
            var local = Local(task, o[0]);
            WriteLocal(task, local, ReadLocal(task, local) + o[1]);
            return Exit.Advance;
        }, 0xD6);

        Register((vm, task, at, o) =>
        {
            task.Set8(61, o[0]);
            return Exit.Advance;
        }, 0xA2);

        Register((vm, task, at, o) =>
        {
            var target = task.Target ?? throw new BattleEffectException($"Battle effect 8c at 0x{at:x} (task {task.Name}) has no target (+74).");
            int heading = (short)vm.Angle(task.S16(2), task.S16(10), target.S16(2), target.S16(10));
            vm.SetHeading(task, heading);
            vm.Direction(task, heading);
            return Exit.Advance;
        }, 0x8C);

        Register((vm, task, at, o) =>
        {
            var local = Local(task, o[0]);
            WriteLocal(task, local, o[1]);
            // Writes a 16-bit local: low byte o[1], high byte 0.
            WriteLocal(task, (local.Item1, local.Item2 + 1), 0);
            return Exit.Advance;
        }, 0xE6);

        Register((vm, task, at, o) =>
        {
            var low = Local(task, o[0]);
            var high = (low.Item1, low.Item2 + 1);
            // Shifts a 16-bit local left by a signed count.
            int value = (ReadLocal(task, low) | ReadLocal(task, high) << 8) << (sbyte)o[1];
            WriteLocal(task, low, value);
            WriteLocal(task, high, value >> 8);
            return Exit.Advance;
        }, 0xDB);

        RegisterSub((vm, task, at, o) =>
        {
            task.SpeedWord &= ~12u;
            task.Set32(60, task.U32(60) & ~24u);
            vm.SetHeading(task, 0);
            vm.Host.Drew(task);
        }, 0x0F);

        RegisterSub((vm, task, at, o) =>
        {
            vm.SetHeading(task, (sbyte)o[0] << 4);
        }, 0x0E);

        RegisterSub((vm, task, at, o) =>
        {
            if (vm.CommonSounds != null) vm.Host.StopSound(task, vm.CommonSounds, o[0]);
        }, 0x4E);

        RegisterSub((vm, task, at, o) =>
        {
            var atan = vm.Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c).");
            // Orients the object along its velocity; a zero z is replaced by 4 so the yaw is
            // defined.
            int vx = task.S32(12) >> 8;
            int vy = task.S32(16) >> 8;
            int vz = task.S32(20) >> 8;
            if (vz == 0) vz = 4;
            int flat = BattlingMath.SquareRoot0((short)vx * (short)vx + (short)vz * (short)vz);
            task.SetObject16(2, -atan.Atan2(vz, vx));
            task.SetObject16(4, atan.Atan2(vy, flat));
            task.SetObject16(0, 0);
            task.Set32(60, task.U32(60) | 0x10000000u);
            vm.Host.Drew(task);
        }, 0x0C);

        Register((vm, task, at, o) =>
        {
            var parent = task.Parent;
            if (parent == null) return Exit.Advance;
            // Waits on the parent: stops only while the parent's +175 byte equals this task's +141
            // and the parent's state is 2.
            task.Wait = 1;
            if (parent.S8(175) != task.S8(141)) return Exit.Advance;
            if ((parent.VmWord >> 28 & 3u) == 2u) return Exit.Stop;
            return Exit.Advance;
        }, 0x98);

        RegisterSub((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException($"Battle effect sub 67 at 0x{at:x} (task {task.Name}) waits on the battle camera, which the interpreter does not have.");
            // Repeats each tick until both camera eye and target are within 4 units of their
            // goals.
            task.Wait += 1;
            if (Separation(camera.EyeGoal, camera.Eye) >= 4 || Separation(camera.TargetGoal, camera.Target) >= 4) vm._repeat = true;
        }, 0x67);

        Register((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException($"Battle effect 99 at 0x{at:x} (task {task.Name}) reads the battle camera, which the interpreter does not have.");
            task.SetObject16(0, camera.ViewPitch);
            task.SetObject16(2, camera.ViewYaw);
            task.SetObject16(4, 0);
            vm.Host.Drew(task);
            return Exit.Advance;
        }, 0x99);

        Register((vm, task, at, o) =>
        {
            // Places a controller at view range along the camera's view direction.
            vm.AlongView(task, at, vm.Camera.ViewRange);
            return Exit.Advance;
        }, 0x9A);

        Register((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException($"Battle effect 9c at 0x{at:x} (task {task.Name}) reads the battle camera, which the interpreter does not have.");
            if (task.S16(44) == 0)
            {
                throw new BattleEffectException($"Battle effect 9c at 0x{at:x} (task {task.Name}): scale +2c is 0 (a division by zero).");
            }
            // Distance from the shared distance divided by scale +44; zero scale throws.
            vm.AlongView(task, at, (camera.SharedDistance << 12) / task.S16(44));
            return Exit.Advance;
        }, 0x9C);

        RegisterSub((vm, task, at, o) =>
        {
            vm.ObjectFromVelocity(task, 4, task.S32(16) >> 8);
        }, 0x0A);

        RegisterSub((vm, task, at, o) =>
        {
            vm.ObjectFromVelocity(task, 0, task.S32(20) >> 8);
        }, 0x0B);

        RegisterSub((vm, task, at, o) =>
        {
            task.DrawRoutine = 0x80025A88u;
            vm.Host.Drew(task);
        }, 0x2C);

        RegisterSub((vm, task, at, o) =>
        {
            task.SpeedWord &= ~32u;
        }, 0x42);

        RegisterSub((vm, task, at, o) =>
        {
            ApplyFramingScale(vm, task);
        }, 0x63);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(176, task.U32(176) | 0x200u);
            ApplyFramingScale(vm, task);
        }, 0x64);

        RegisterSub((vm, task, at, o) =>
        {
            (vm.Camera ?? throw new BattleEffectException("Battle effect sub 66 (task " + task.Name + ") needs the battle camera.")).GearHeightsOff = true;
        }, 0x66);

        RegisterSub((vm, task, at, o) =>
        {
            SelectSet(vm, task, (task.U32(176) & 0x400u) != 0);
        }, 0x69);

        RegisterSub((vm, task, at, o) =>
        {
            SelectSet(vm, task, task.S8(175) < 0);
        }, 0x68);

        RegisterSub((vm, task, at, o) =>
        {
            var atan = vm.Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c).");
            int dx = task.S16(160) - task.S16(2);
            int dy = task.S16(162) - task.S16(6);
            int dz = task.S16(164) - task.S16(10);
            int flat = BattlingMath.SquareRoot0(Square(dx) + Square(dz));
            short goalYaw = (short)-atan.Atan2(dz, dx);
            short goalPitch = (short)atan.Atan2(dy, flat);
            int vx = task.S32(12) >> 7;
            int vy = task.S32(16) >> 7;
            int vz = task.S32(20) >> 7;
            int speed = BattlingMath.SquareRoot0(Square(vy) + Square(vx) + Square(vz));
            int ground = BattlingMath.SquareRoot0(Square(vx) + Square(vz));
            short yaw = (short)-atan.Atan2(vz, vx);
            short pitch = (short)atan.Atan2(vy, ground);
            // Turns the velocity toward the destination by at most o[0] * 4 angle steps in yaw and
            // pitch, keeping its length.
            int limit = o[0] << 2;
            yaw = (short)(yaw + ClampTurn(goalYaw, yaw, limit));
            pitch = (short)(pitch + ClampTurn(goalPitch, pitch, limit));
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(0, yaw, pitch, ref rotation);
            short length = (short)speed;
            task.Set32(12, (int)((long)rotation.M00 * length >> 12) << 7);
            task.Set32(16, (int)((long)rotation.M10 * length >> 12) << 7);
            task.Set32(20, (int)((long)rotation.M20 * length >> 12) << 7);
        }, 0x40);

        RegisterSub((vm, task, at, o) =>
        {
            int heading = (short)vm.Angle(task.S16(2), task.S16(10), task.S16(160), task.S16(164));
            vm.SetHeading(task, heading);
            vm.Direction(task, heading);
        }, 0x23);

        RegisterSub((vm, task, at, o) =>
        {
            // Sets +64 bit 0x80000 and clears the subgroup table and object bytes 60-61; Compose
            // clears that bit again.
            task.Set32(64, task.U32(64) | 0x80000u);
            if (task.FrameSet == null) return;
            byte[] table = task.SubgroupTable;
            if (table == null) return;
            Array.Clear(table);
            task.Object[60] = 0;
            task.Object[61] = 0;
            vm.Host.Drew(task);
        }, 8);
    }

    /// <summary>
    /// Sets one object angle from a velocity component against the x velocity.
    /// </summary>
    private void ObjectFromVelocity(BattleEffectTask task, int rotation, int numerator)
    {
        var atan = Arctangent ?? throw new BattleEffectException("The battle effect interpreter needs the kernel arctangent (8004b32c).");
        task.SetObject16(rotation, atan.Atan2(numerator, task.S32(12) >> 8));
        task.Set32(60, task.U32(60) | 0x10000000u);
        Host.Drew(task);
    }

    /// <summary>
    /// Type 10 controllers sit before the target controller along the view; type 11 beyond the eye
    /// controller.
    /// </summary>
    private void AlongView(BattleEffectTask task, int at, int distance)
    {
        var camera = Camera ?? throw new BattleEffectException($"Battle effect at 0x{at:x} (task {task.Name}) places a camera controller but the interpreter has no battle camera.");
        var rotation = default(BattlingMatrix);
        BattlingMath.RotMatrix(camera.ViewPitch, camera.ViewYaw, 0, ref rotation);
        short length = (short)distance;
        int dx = (int)((long)rotation.M00 * length >> 12);
        int dy = (int)((long)rotation.M10 * length >> 12);
        int dz = (int)((long)rotation.M20 * length >> 12);
        int type = (int)(task.U32(64) >> 13) & 15;
        if (type == 10)
        {
            var (x, y, z) = camera.TargetController;
            task.Set32(0, x - (dx << 16));
            task.Set32(4, y - (dy << 16));
            task.Set32(8, z - (dz << 16));
            return;
        }
        if (type == 11)
        {
            var (x, y, z) = camera.EyeController;
            task.Set32(0, x + (dx << 16));
            task.Set32(4, y + (dy << 16));
            task.Set32(8, z + (dz << 16));
        }
    }

    /// <summary>
    /// Moves the target so its subgroup point sits on the owner's. The pin lasts while both are
    /// live, the owner stays in the pinned animation and its state is 2 or 3.
    /// </summary>
    private bool TickPin(Pin pin)
    {
        if (pin.Owner.Released || pin.Target.Released) return false;
        var (ownerX, ownerY) = PinPoint(pin.Owner, pin.OwnerGroup);
        var (targetX, targetY) = PinPoint(pin.Target, pin.TargetGroup);
        pin.Target.Set32(0, pin.Target.S32(0) + ((short)(ownerX - targetX) << 16));
        pin.Target.Set32(4, pin.Target.S32(4) + ((short)(ownerY - targetY) << 16));
        if (pin.Owner.Animation != pin.Animation) return false;
        int state = (int)(pin.Owner.VmWord >> 28 & 3);
        return state == 2 || state == 3;
    }

    private static (int, int) PinPoint(BattleEffectTask sprite, int group)
    {
        if ((sprite.U32(60) & 3u) != 1u) return (sprite.S16(2), sprite.S16(6));
        var groups = sprite.FrameSet?.Subgroups(sprite.Frame) ?? new (int, int, int)[8];
        int x = groups[group & 7].Item1;
        int y = groups[group & 7].Item2;
        if ((sprite.SpeedWord & 4u) != 0) x = -x;
        int scale = sprite.S16(44);
        int dy = y * scale;
        if (dy < 0) dy += 4095;
        int dx = x * scale;
        if (dx < 0) dx += 4095;
        return ((short)(sprite.S16(2) + (short)(dx >> 12)), (short)(sprite.S16(6) + (short)(dy >> 12)));
    }

    private void TickPins()
    {
        foreach (var pin in _pins.ToArray())
        {
            if (!TickPin(pin)) _pins.Remove(pin);
        }
    }

    /// <summary>
    /// One countdown, then places the task on a sphere around its destination: radius from +12,
    /// angles from +16 and +20, each shifted right by 13.
    /// </summary>
    private IEnumerable<bool> Orbit(BattleEffectTask task)
    {
        foreach (bool held in Countdowns(task, 1)) yield return held;
        var rotation = default(BattlingMatrix);
        BattlingMath.RotMatrix(0, (short)(task.S32(16) >> 13), (short)(task.S32(20) >> 13), ref rotation);
        int radius = (short)MotionScale(task, task.S32(12) >> 13);
        int x = (int)((long)rotation.M00 * radius >> 12) + task.S16(160);
        int y = (int)((long)rotation.M10 * radius >> 12) + task.S16(162);
        int z = (int)((long)rotation.M20 * radius >> 12) + task.S16(164);
        task.Set32(0, x << 16);
        task.Set32(4, y << 16);
        task.Set32(8, z << 16);
    }

    /// <summary>
    /// Signed operand in 16ths weighted by +130 (4096 = 1), rounded toward zero.
    /// </summary>
    private static int ScaledStep(BattleEffectTask task, int operand)
    {
        int step = (sbyte)operand << 4;
        step *= task.S16(130);
        return (step < 0 ? step + 4095 : step) >> 12;
    }

    /// <summary>
    /// Ticks the arena tint; when it ends, the saved clear colour returns, otherwise a drawn tint
    /// overrides the clear colour.
    /// </summary>
    private void TickArenaTint()
    {
        var tint = ArenaTint;
        if (tint == null) return;
        if (!tint.Tick())
        {
            EndArenaTint(tint);
            return;
        }
        if (tint.Draw()) Clear = new BattleClearColour(0, 0, 0, false, tint.SavedClear, tint.Slot);
    }

    private void EndArenaTint(BattleArenaTint tint)
    {
        ArenaTint = null;
        ArenaTintsEnded++;
        Clear = tint.SavedClear;
    }

    private static void RegisterAbilitySubs()
    {
        RegisterSub((vm, task, at, o) =>
        {
            vm.Flag800c492a = true;
            vm.MusicDucked = false;
            vm.MusicFade?.Invoke(0, 120);
        }, 0x6A);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Task800c3568 = task;
        }, 0x44);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Task800c3568 = null;
        }, 0x45);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.AbilityGear(70, o[0], -1, 0);
        }, 0x46);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.AbilityGear(71, o[0], (vm.Actor ?? throw new BattleEffectException($"Battle effect sub 47 at 0x{at:x} (task {task.Name}): no actor (800c3e1c).")).Slot, vm.TargetMask);
        }, 0x47);

        RegisterSub((vm, task, at, o) =>
        {
            vm.Host.AbilityGear(81, 0, -1, 0);
        }, 0x51);

        Register((vm, task, at, o) =>
        {
            // Four opcodes share an add of one local to another.
            var left = Local(task, o[0]);
            var right = Local(task, o[1]);
            WriteLocal(task, left, ReadLocal(task, left) + ReadLocal(task, right));
            return Exit.Advance;
        }, 0xD0, 0xD3, 0xDD, 0xDE);

        Register((vm, task, at, o) => LocalBinary(task, o, (a, b) => a * b), 0xD1);
        // Divide returns -1, or 1 for a negative signed dividend, on a zero divisor.
        Register((vm, task, at, o) => LocalBinary(task, o, (a, b) => Divide(a, b, false)), 0xD2, 0xD5);
        Register((vm, task, at, o) => LocalImmediate(task, o, (a, n) => a * n), 0xD7);
        Register((vm, task, at, o) => LocalImmediate(task, o, (a, n) => Divide(a, n, true)), 0xD8);
        Register((vm, task, at, o) => LocalImmediate(task, o, (a, n) => a << (n & 31)), 0xD9);

        Register((vm, task, at, o) =>
        {
            var local = Local(task, o[0]);
            // Arithmetic right shift of a signed byte local.
            WriteLocal(task, local, (sbyte)ReadLocal(task, local) >> ((sbyte)o[1] & 31));
            return Exit.Advance;
        }, 0xDA);

        Register((vm, task, at, o) => LocalWord(task, o, (a, n) => a >> n), 0xDC);

        Register((vm, task, at, o) =>
        {
            // Waits one tick and advances, so the next instruction runs on the following tick.
            task.Wait = 1;
            return Exit.Advance;
        }, 0x95);

        RegisterSub((vm, task, at, o) =>
        {
            // Waits a tick and repeats until a gear signal is available, then consumes it.
            task.Wait += 1;
            if ((short)vm.GearSignals != 0)
            {
                vm.GearSignals = (short)(vm.GearSignals - 1);
                return;
            }
            vm._repeat = true;
        }, 0x50);

        RegisterSub((vm, task, at, o) =>
        {
            vm.GearsDrawn = true;
        }, 0x57);

        RegisterSub((vm, task, at, o) =>
        {
            vm.GearsDrawn = false;
        }, 0x58);

        RegisterSub((vm, task, at, o) =>
        {
            var targets = vm.Targets;
            if (targets.Count == 0) return;
            // Advances the target through Targets, wrapping; a target not in the list moves to the
            // first.
            int index = targets.IndexOf(task.Target);
            task.Target = index >= 0 && index + 1 < targets.Count ? targets[index + 1] : targets[0];
        }, 0x3E);

        RegisterSub((vm, task, at, o) =>
        {
            var sprite = vm.Host.SlotSprite(o[1]) ?? throw new BattleEffectException($"Battle effect sub 26 on {task.Name}: slot {o[1]} has no drawing record (800ccb3c).");
            vm.StartAnimation(sprite, o[0]);
        }, 0x26);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set16(52, 1);
            task.DrawRoutine = 0x800B6004u;
            task.Set8(43, 64);
            vm.Host.Drew(task);
        }, 0x1E);

        RegisterSub((vm, task, at, o) =>
        {
            var rotation = default(BattlingMatrix);
            BattlingMath.RotMatrix(0, 0, (sbyte)o[0] << 4, ref rotation);
            var velocity = new BattlingVector { X = task.S32(12), Y = task.S32(16), Z = task.S32(20) };
            BattlingMath.Apply(in rotation, in velocity, out BattlingVector turned);
            task.Set32(12, turned.X);
            task.Set32(16, turned.Y);
            task.Set32(20, turned.Z);
        }, 0x0D);

        RegisterSub((vm, task, at, o) =>
        {
            int block = o.At + o.S16(0);
            byte[] data = o.Data;
            // Starts or retargets the arena tint; a running tint continues from its current level,
            // a new one saves the clear colour.
            var tint = vm.ArenaTint;
            if (tint == null)
            {
                tint = new BattleArenaTint { SavedClear = vm.Clear };
                vm.ArenaTint = tint;
            }
            else
            {
                tint.Start = tint.Level;
            }
            tint.Goal = data[block + 5];
            tint.Total = tint.Remaining = data[block + 3] << 1;
            tint.Word4e = (sbyte)data[block + 2];
            tint.Word48 = data[block + 4];
            tint.Word4a = (sbyte)data[block];
            tint.Word4c = (sbyte)data[block + 1];
            if (!tint.Tick()) vm.EndArenaTint(tint);
        }, 0x3A);

        RegisterSub((vm, task, at, o) =>
        {
            // Velocity setters and adders: 0x28/0x29 x, 0x2A/0x2B y, 0x21/0x22 z; the setters for
            // y and z shift by 12 instead of 8.
            task.Set32(12, ScaledStep(task, o[0]) << 8);
        }, 0x28);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(12, task.S32(12) + (ScaledStep(task, o[0]) << 8));
        }, 0x29);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(16, ScaledStep(task, o[0]) << 12);
        }, 0x2A);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(16, task.S32(16) + (ScaledStep(task, o[0]) << 8));
        }, 0x2B);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(20, ScaledStep(task, o[0]) << 12);
        }, 0x21);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(20, task.S32(20) + (ScaledStep(task, o[0]) << 8));
        }, 0x22);

        // Registers a sub that sets and clears +60 bits and tells the host.
        void Bits(int sub, uint @set, uint clear)
        {
            RegisterSub((vm, task, at, o) =>
            {
                task.Set32(60, (task.U32(60) | @set) & ~clear);
                vm.Host.Drew(task);
            }, sub);
        }

        for (int axisIndex = 0; axisIndex < 3; axisIndex++)
        {
            int offset = axisIndex * 2;
            // Subs 0x49..0x4B add the signed operand to one object angle.
            RegisterSub((vm, task, at, o) =>
            {
                task.SetObject16(offset, task.ObjectS16(offset) + (sbyte)o[0]);
                task.Set32(60, task.U32(60) | 0x10000000u);
                vm.Host.Drew(task);
            }, 0x49 + axisIndex);
        }

        Bits(0x16, 0x2000000u, 0u);
        Bits(0x35, 0x8000000u, 0u);
        Bits(0x36, 0u, 0x8000000u);
        Bits(0x3B, 0x20000000u, 0u);
        Bits(0x3C, 0u, 0x20000000u);
        Bits(0x3F, 0x4000000u, 0u);
        Bits(0x43, 0x80000000u, 0u);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set32(64, task.U32(64) | 2u);
        }, 0x4C);

        RegisterSub((vm, task, at, o) =>
        {
            var camera = vm.Camera ?? throw new BattleEffectException("Battle effect sub 10 on " + task.Name + " reads the drawn camera target, and the interpreter has no camera.");
            task.Set32(0, camera.Target.X << 16);
            task.Set32(4, camera.Target.Y << 16);
            task.Set32(8, camera.Target.Z << 16);
        }, 0x10);

        RegisterSub((vm, task, at, o) =>
        {
            vm.CombatantsFrozen = true;
        }, 0x11);

        RegisterSub((vm, task, at, o) =>
        {
            vm.CombatantsFrozen = false;
        }, 0x13);

        RegisterSub((vm, task, at, o) =>
        {
            // Hides the arena with a black clear colour, saving the current one for sub 0x14.
            vm.SavedClear = vm.Clear;
            vm.Clear = BattleClearColour.Black;
            vm.ArenaHidden = true;
        }, 0x12);

        RegisterSub((vm, task, at, o) =>
        {
            vm.ArenaHidden = false;
            vm.Clear = vm.SavedClear;
        }, 0x14);

        RegisterSub((vm, task, at, o) =>
        {
            vm.FaderHeld = false;
        }, 0x59);

        RegisterSub((vm, task, at, o) =>
        {
            vm.FaderHeld = true;
        }, 0x5A);

        RegisterSub((vm, task, at, o) =>
        {
            vm.ResidentPicturesDue = true;
        }, 0x37);

        RegisterSub((vm, task, at, o) =>
        {
            if (task.Primary != null) vm.StartAnimation(task, o[0]);
        }, 0x33);

        RegisterSub((vm, task, at, o) =>
        {
            if (task.SoundSet != null) vm.Host.StopSound(task, task.SoundSet, o[0]);
        }, 0x4D);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set16(52, 1);
            task.DrawRoutine = 0x800B5DF4u;
            task.Set8(43, 64);
            vm.Host.Drew(task);
        }, 5);

        RegisterSub((vm, task, at, o) =>
        {
            task.Set16(52, 1);
            task.Ticker = BattleEffectTicker.Orbit;
            vm.Host.Drew(task);
        }, 0x20);

        RegisterSub((vm, task, at, o) =>
        {
            // Jumps to beside the target: offset toward the side away from its home x, or by the
            // mirror bit when at home.
            task.Set32(4, task.S16(132) - 1 << 16);
            int product = (sbyte)o[0] * task.S16(44);
            int offset = (product < 0 ? product + 4095 : product) >> 12;
            var target = task.Target ?? throw new BattleEffectException("Battle effect sub 61 on " + task.Name + " has no target (+74).");
            int home = vm.Host.Home(target.Slot).Item1;
            int x = target.S16(2);
            if (x == home)
            {
                if ((task.SpeedWord & 4u) == 0) offset = -offset;
            }
            else if (x < home)
            {
                offset = -offset;
            }
            task.Set16(160, x + offset);
            task.Set16(162, 0);
            task.Set16(164, target.S16(10));
            vm.Velocity(task);
        }, 0x61);
    }

    public long NextSerial() => ++_serial;

    /// <summary>
    /// Tasks and other object serials sorted by descending serial, so the newest run first.
    /// </summary>
    private List<(BattleEffectTask, long)> PassOrder()
    {
        var order = new List<(BattleEffectTask, long)>(Tasks.Count + 8);
        foreach (var task in Tasks)
        {
            order.Add((task, task.Serial));
        }
        if (Objects != null)
        {
            _otherSerials.Clear();
            Objects.Collect(_otherSerials);
            foreach (long serial in _otherSerials)
            {
                order.Add((null, serial));
            }
        }
        order.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        return order;
    }

    private static void RegisterVramSubs()
    {
        RegisterSub((vm, task, at, o) =>
        {
            for (int i = 0; i < 3; i++)
            {
                vm.Host.MoveImage(GearTextureStores[i], 256, 64, 256, GearTexturePlaces[i].Item1, GearTexturePlaces[i].Item2);
            }
        }, 0x6B);

        RegisterSub((vm, task, at, o) =>
        {
            if (!task.PartsBuilt)
            {
                throw new BattleEffectException("Battle effect f9 3d on " + task.Name + " captures the drawing's first built part (object +30), and no frame of the task was built (8001dae8).");
            }
            // Copies the first built part's 8x8 picture and 16-colour palette row to fixed VRAM
            // spots; the page word supplies x (low 4 bits times 64) and y (bit 4).
            int u = task.Parts[4];
            int v = task.Parts[5];
            int page = task.Parts[10] | task.Parts[11] << 8;
            int clut = task.Parts[12] | task.Parts[13] << 8;
            vm.Host.MoveImage((u >> 2) + (page & 15) * 64, v + (page << 4 & 256), 8, 8, 1008, 496);
            vm.Host.MoveImage(clut & 63, clut >> 6 & 511, 16, 1, 1008, 494);
        }, 0x3D);

        RegisterSub((vm, task, at, o) =>
        {
            for (int part = 0; part < task.PartCount; part++)
            {
                // Shifts every part's palette position by (o[0], o[1]).
                int offset = part * 24 + 12;
                int clut = task.Parts[offset] | task.Parts[offset + 1] << 8;
                int moved = (clut & 63) + o[0] | (clut >> 6 & 511) + o[1] << 6;
                task.Parts[offset] = (byte)moved;
                task.Parts[offset + 1] = (byte)(moved >> 8);
            }
            vm.Host.Drew(task);
        }, 0x27);
    }

    /// <summary>
    /// origin plus column * radius / 4096, clamped to 16 bits.
    /// </summary>
    private static int OffsetAlong(short column, int origin, int radius) =>
        (int)Math.Clamp(((long)origin << 12) + (long)column * radius >> 12, -32768L, 32767L);

    /// <summary>
    /// Sets or adds a signed angle (operand * 16) at an object word, negated when mirrored; mode 0
    /// tasks do nothing.
    /// </summary>
    internal static Exit TurnObject(BattleEffectVm vm, BattleEffectTask task, byte operand, int word, bool @add, bool mirror)
    {
        if ((task.U32(60) & 3u) == 0) return Exit.Advance;
        int angle = (sbyte)operand << 4;
        if (mirror && (task.SpeedWord & 4u) != 0) angle = -angle;
        int current = BinaryPrimitives.ReadInt16LittleEndian(task.Object.AsSpan(word));
        task.SetObject16(word, (short)(@add ? current + angle : angle));
        task.Set32(60, task.U32(60) | 0x10000000u);
        vm.Host.Drew(task);
        return Exit.Advance;
    }

    private static BattleEffectTask Require(BattleEffectTask sprite, string what, BattleEffectTask task, int at, int n) =>
        sprite ?? throw new BattleEffectException($"Battle effect bc {n:x2} at 0x{at:x} (task {task.Name}) reads {what}, which is empty.");

    internal static (int, int, int) Position(BattleEffectTask sprite) => (sprite.S16(2), sprite.S16(6), sprite.S16(10));

    /// <summary>
    /// One row of a 4096-based rotation applied to a point, clamped to 16 bits.
    /// </summary>
    private static short RotateRow(short a, short b, short c, (int X, int Y, int Z) point) =>
        (short)Math.Clamp((long)a * (short)point.X + (long)b * (short)point.Y + (long)c * (short)point.Z >> 12, -32768L, 32767L);

    internal static int Separation(BattlePoint goal, BattlePoint drawn)
    {
        int dx = (short)(goal.X - drawn.X);
        int dy = (short)(goal.Y - drawn.Y);
        int dz = (short)(goal.Z - drawn.Z);
        return BattlingMath.SquareRoot0(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Below a shared distance of 513 nothing changes; otherwise it becomes +58 with drawing bits
    /// 8-12 at 0x300.
    /// </summary>
    internal static void ApplyFramingScale(BattleEffectVm vm, BattleEffectTask task)
    {
        var camera = vm.Camera ?? throw new BattleEffectException("Battle effect sub 63 (task " + task.Name + ") reads the framing distance 80059454 of the battle camera, which the interpreter does not have.");
        if (camera.SharedDistance < 513) return;
        task.Set16(58, camera.SharedDistance);
        task.Set32(64, task.U32(64) & ~0x1F00u | 0x300u);
        task.Set32(60, task.U32(60) | 0x10000000u);
    }

    internal static void SelectSet(BattleEffectVm vm, BattleEffectTask task, bool alternate)
    {
        task.OnAlternate = alternate;
        vm.AttachSet(task, task.FrameSet);
        task.Set32(176, alternate ? task.U32(176) | 0x400u : task.U32(176) & ~0x400u);
        vm.Host.Drew(task);
    }

    internal static int Square(int v) => (short)v * (short)v;

    /// <summary>
    /// Shortest signed 12-bit turn, clamped to limit. Example goal 4000, current 100: 3900 wraps to
    /// -196, limit 64 gives -64.
    /// </summary>
    internal static int ClampTurn(int goal, int current, int limit)
    {
        int delta = goal - current << 20 >> 20;
        if (Math.Abs(delta) <= limit) return delta;
        return delta >= 0 ? limit : -limit;
    }

    internal static int Divide(int a, int b, bool signed)
    {
        if (b != 0) return a / b;
        if (!signed || a >= 0) return -1;
        return 1;
    }

    internal static Exit LocalBinary(BattleEffectTask task, Operands o, Func<int, int, int> op)
    {
        var left = Local(task, o[0]);
        var right = Local(task, o[1]);
        WriteLocal(task, left, op(ReadLocal(task, left), ReadLocal(task, right)));
        return Exit.Advance;
    }

    internal static Exit LocalImmediate(BattleEffectTask task, Operands o, Func<int, int, int> op)
    {
        var local = Local(task, o[0]);
        WriteLocal(task, local, op(ReadLocal(task, local), (sbyte)o[1]));
        return Exit.Advance;
    }

    internal static Exit LocalWord(BattleEffectTask task, Operands o, Func<int, int, int> op)
    {
        var low = Local(task, o[0]);
        var high = (low.Item1, low.Item2 + 1);
        // Shift count is the signed operand's low 5 bits.
        int value = op(ReadLocal(task, low) | ReadLocal(task, high) << 8, (sbyte)o[1] & 31);
        WriteLocal(task, low, value);
        WriteLocal(task, high, value >> 8);
        return Exit.Advance;
    }

    /// <summary>
    /// Operand view into a byte array at an offset; S16 is little-endian.
    /// </summary>
    public readonly record struct Operands(byte[] Data, int At)
    {
        public byte this[int index] => Data[At + index];

        public short S16(int index) => (short)(Data[At + index] | Data[At + index + 1] << 8);
    }

    private sealed class Watch
    {
        private readonly BattleEffectTask _task;
        private readonly int _threshold;
        private readonly int _target;
        private readonly int _animation;
        private readonly Action<BattleEffectTask> _arrived;
        private int _previous;

        public Watch(BattleEffectTask task, int previous, int threshold, int target, int animation, Action<BattleEffectTask> arrived)
        {
            _task = task;
            _threshold = threshold;
            _target = target;
            _animation = animation;
            _arrived = arrived;
            _previous = previous;
        }

        /// <summary>
        /// Reached when the distance grows or drops below the threshold. Callback watches end on
        /// arrival. Others jump the program to their target with wait 1, and also end when the
        /// task's wait reaches 0 or its animation changes.
        /// </summary>
        public bool Tick(BattleEffectVm vm)
        {
            if (_task.Released) return true;
            int distance = Distance(_task);
            bool reached = _previous < distance || distance < _threshold;
            _previous = distance;
            if (_arrived != null)
            {
                if (reached) _arrived(_task);
                return reached;
            }
            if (reached)
            {
                _task.Wait = 1;
                _task.Cursor = _target;
            }
            return reached || _task.Wait == 0 || _task.Animation != _animation;
        }
    }

    private sealed class Pin
    {
        public readonly BattleEffectTask Owner;
        public readonly BattleEffectTask Target;
        public readonly int OwnerGroup;
        public readonly int TargetGroup;
        public readonly int Animation;

        public Pin(BattleEffectTask owner, BattleEffectTask target, int ownerGroup, int targetGroup, int animation)
        {
            Owner = owner;
            Target = target;
            OwnerGroup = ownerGroup;
            TargetGroup = targetGroup;
            Animation = animation;
        }
    }

    /// <summary>
    /// Advance moves past the instruction, Continue keeps the cursor the handler set, Stop ends the
    /// step.
    /// </summary>
    public enum Exit : byte
    {
        Advance = 0,
        Continue = 1,
        Stop = 2,
    }

    public delegate Exit Handler(BattleEffectVm vm, BattleEffectTask task, int at, Operands o);

    public delegate void SubHandler(BattleEffectVm vm, BattleEffectTask task, int at, Operands o);
}
