using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Bramezo;
using Bramezo.Battling;
using Bramezo.Combat;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>
/// The Gears VM's life on the battle scene, one method per retail callable.
/// </summary>
public sealed class BattleGears : IGearHost
{
    /// <summary>The arena's controller slot.</summary>
    public const int ArenaSlot = 31;

    /// <summary>The ability Gear's controller slot.</summary>
    public const int AbilitySlot = 11;

    /// <summary>The Gear VM.</summary>
    public readonly GearVm Vm;

    private readonly BattleEncounter _encounter;
    private readonly BattleTerrain _terrain;
    private readonly Func<int> _random;
    private readonly byte[] _arena;
    private readonly BramezoDisc _disc;
    private byte[]? _overlay;
    private int _buffer;
    private readonly int _enemySet;
    private Dictionary<int, int>? _enemyGears;
    private Dictionary<int, (int OriginX, int OriginY, int X, int Y)>? _enemyPlaces;
    private GearRigData? _loadedModel;

    /// <summary>The effect interpreter.</summary>
    public BattleEffectVm? Effects;

    /// <summary>The common effect bank.</summary>
    public SpriteBank? CommonSet;

    /// <summary>The action results per slot.</summary>
    public Func<int, int>? Results;

    /// <summary>The kind of an action record.</summary>
    public Func<int, int>? RecordKind;

    /// <summary>Raised on each hit cue.</summary>
    public Action? HitDisplay;

    /// <summary>Presents a prepared bundle; returns whether its sounds were registered.</summary>
    public Func<int, GearBundle, bool>? BundlePresentation;

    /// <summary>Releases a presented bundle.</summary>
    public Action<int, GearBundle>? BundleRelease;

    private short _pulseAngle;
    private int _texturePlaces;

    /// <summary>
    /// Builds the arena Gear from the arena model archive and the arena file,
    /// places it in the arena slot and starts it.
    /// </summary>
    public GearController SetUpArena(byte[][] model)
    {
        GearController arena = ArenaController(model, _arena);
        Controllers[ArenaSlot] = arena;
        Vm.Start(arena, 0, 0);
        return arena;
    }

    /// <summary>
    /// The arena's controller from its model archive and configuration
    /// (see <see cref="SetUpArena"/>).
    /// </summary>
    public static GearController ArenaController(byte[][] model, byte[] configuration)
    {
        if (model.Length != 5)
        {
            throw new GearProgramException(
                $"The arena's model resource has {model.Length} parts; 800a8bf0 reads five (801e7310).");
        }

        // The skeleton: the bone table is the parent list up to the -2 that
        // ends it, and part 4 holds the offset rows.
        byte[] bones = model[2];
        int count = 0;
        // The bone table is read in 4-byte rows until a row opens with -2 or the data runs out,
        // and the -2 row is not counted. Three rows and then -2 at offset 12 give count 3.
        while (count * 4 + 4 <= bones.Length && BinaryPrimitives.ReadInt16LittleEndian(bones.AsSpan(count * 4)) != -2)
        {
            count++;
        }

        // Record 0 is the root, so part i of the model becomes record i + 1, and the skeleton
        // holds count + 1 records.
        GearSkeleton skeleton = new(count + 1);
        for (int i = 0; i < count; i++)
        {
            int record = i + 1;
            int row = i * 8;
            if (row + 8 > model[4].Length)
            {
                throw new GearProgramException(
                    $"Arena part {i} has no place in part 4 ({model[4].Length} bytes; 801e7368 reads 8 per part).");
            }

            // The parent is the second halfword of the part's 4-byte row.
            short parent = BinaryPrimitives.ReadInt16LittleEndian(
                bones.AsSpan(i * 4 + 2));
            // Parent indexes shift by one because the root takes record 0. Parent 0 becomes record
            // 1, and any negative parent becomes -1.
            skeleton.Parents[record] = parent >= 0 ? parent + 1 : -1;
            for (int k = 0; k < 3; k++)
            {
                // Each offset row is three signed halfwords, widened into the 32-bit fields at 92,
                // 96 and 100.
                skeleton.Set32(record, 92 + k * 4,
                    BinaryPrimitives.ReadInt16LittleEndian(model[4].AsSpan(row + k * 2)));
            }

            // The halfword at row +6 goes to field 82. RecordMatrices reads that field as the axis
            // switch.
            skeleton.Set16(record, 82, BinaryPrimitives.ReadUInt16LittleEndian(model[4].AsSpan(row + 6)));
            skeleton.Set8(record, 4, 1);
            skeleton.Set8(record, 5, 1);
        }

        for (int i = 0; i < skeleton.Count; i++)
        {
            // Byte 7 goes on every record, the root included. RecordMatrices skips records whose
            // byte 7 is zero.
            skeleton.Set8(i, 7, 1);
        }

        skeleton.Set8(0, 6, 1);

        GearController controller = new() { Skeleton = skeleton, Name = "arena", Slot = ArenaSlot };
        byte[][] programs = ArenaPrograms(configuration);
        // An animation outside the table, or one with an empty program, answers null rather than
        // throwing.
        controller.Programs = animation =>
            (uint)animation < (uint)programs.Length && programs[animation].Length > 0
                ? programs[animation]
                : null;

        // Only the first container part of model part 3 is used as the controller's configuration.
        controller.Configure(
            ResourceContainer.Split(model[3], 1, 255)[0],
            0x1000);
        controller.Set8(52, 1);   // the arena enters the update and load loops
        controller.Initialize();

        return controller;
    }

    /// <summary>
    /// The arena's animation program table: the container the configuration's
    /// <c>+514</c> field points at, whose part 1 leads animation zero.
    /// </summary>
    public static byte[][] ArenaPrograms(byte[] configuration)
    {
        if (configuration.Length < 0x518)
        {
            throw new GearProgramException(
                $"The arena configuration is {configuration.Length} bytes; 801e7428 reads its +514.");
        }

        // 0x500 + 0x14 is the +514 field. The table must start at or past 0x518 and leave at least
        // 8 bytes before the end.
        int table = BinaryPrimitives.ReadInt32LittleEndian(configuration.AsSpan(0x500 + 0x14));
        if (table < 0x518 || table + 8 > configuration.Length)
        {
            throw new GearProgramException(
                $"The arena configuration's program table +514 = 0x{table:x} lies outside its {configuration.Length} bytes.");
        }

        byte[][] parts = ResourceContainer.Split(configuration[table..], 1, 255);
        if (parts.Length < 2)
        {
            throw new GearProgramException(
                $"The arena's program table holds {parts.Length} parts; animation 0 (800aa934) is part 1.");
        }

        // Part 0 is dropped, so index 0 of the returned array is animation zero.
        return parts[1..];
    }

    /// <summary>The battle overlay data (directory 1, file 14), unpacked once.</summary>
    private byte[] Overlay =>
        _overlay ??= BramezoDisc.Unpack(_disc.DirectoryFile(1, 14));

    /// <summary>The in-battle camera.</summary>
    public BattleCamera Camera { get; }

    /// <summary>Set when the acting action ends.</summary>
    public bool ActionEnded { get; private set; }

    /// <summary>VM slot(s) -> controller.</summary>
    public readonly GearController[] Controllers = new GearController[32];

    /// <summary>VM slot(s) -> rig (animation programs, configuration).</summary>
    public readonly GearRigData?[] Rigs = new GearRigData?[32];

    /// <summary>The battle scene's Gear heap.</summary>
    public readonly KernelHeap Heap = new(0x800D_39F4, 0x801F_C000, null) { AddressesNominal = true };

    /// <summary>VM slot(s) -> set-up blocks on the heap.</summary>
    public readonly GearSetupHeap?[] SetUpBlocks = new GearSetupHeap[32];

    /// <summary>The slot whose action is running, or -1.</summary>
    public int Acting { get; private set; } = -1;

    /// <summary>Per-slot ends of the event actions.</summary>
    private readonly Dictionary<int, Action> _eventEnds = new();

    /// <summary>Scratch for <c>DrawGear</c>'s packet batches.</summary>
    public readonly GearPacketKernel PacketKernel = new();

    /// <summary>The back-light colour for a targeted Gear, refreshed once per
    /// rendered frame (<c>Frame</c>).</summary>
    private readonly byte[] _pulseBack = new byte[3];

    /// <summary>The Gears' two effect lights.</summary>
    public readonly GearRibbon[] Ribbons = { new(), new() };

    public BattleGears(
        BattleEncounter encounter,
        BramezoDisc disc,
        int enemySet,
        byte[] arenaConfiguration,
        BattleTerrain terrain,
        BattleCamera camera,
        BattlingArctangent arctangent,
        Func<int> random)
    {
        _encounter = encounter;
        _terrain = terrain;
        _random = random;
        _arena = arenaConfiguration;
        Camera = camera;
        Vm = new GearVm(this) { Arctangent = arctangent };
        // The end flag is raised only while some slot is acting. An end with nothing acting leaves
        // it unchanged.
        Vm.ConditionValue = GearVm.Distance;
        Vm.ActionEnd = _ =>
        {
            if (Acting >= 0)
            {
                ActionEnded = true;
            }
        };

        BattleState state = encounter.State;
        _disc = disc;
        _enemySet = enemySet;

        ReadPacketBounds();

        // Enemy slots 3..10 are set up first, then party slots in the order 2, 1, 0. PartyPlace
        // hands out the lowest free texture place per call, so with all three mounted, slot 2 gets
        // place 0 and slot 0 gets place 2. Reordering these loops changes that assignment.
        for (int slot = 3; slot < 11; slot++)
        {
            BattleParticipant participant = state[slot];
            if (participant.Filled && participant.Mounted)
            {
                SetUp(slot);
            }
        }

        for (int slot = 2; slot >= 0; slot--)
        {
            BattleParticipant participant = state[slot];
            if (participant.Filled && participant.Mounted)
            {
                SetUp(slot);
            }
        }
    }

    /// <summary>
    /// Attaches the Gear of <paramref name="slot"/>: the party equipment's
    /// rig for a party slot, or the enemy set's Gear model for an enemy.
    /// </summary>
    public GearController? SetUp(int slot)
    {
        BattleState state = _encounter.State;
        BattleParticipant participant = state[slot];
        GearRigData? rig;
        if (slot < 3)
        {
            rig = GearRigSource.PartyGear(
                _disc, Overlay, participant.Character.Gear.Id);
        }
        else
        {
            // The enemy Gear map is built once per battle from the set's odd-numbered file. Set 4
            // reads file 9.
            _enemyGears ??= GearRigSource.EnemyGearModels(_disc.DirectoryFile(13, _enemySet * 2 + 1));
            if (!_enemyGears.TryGetValue(participant.EnemyType, out int model))
            {
                throw new GearProgramException(
                    $"Enemy type {participant.EnemyType} of set {_enemySet} is mounted but its roster entry is not a Gear.");
            }

            rig = GearRigSource.EnemyGear(_disc, _enemySet, model);
        }

        return SetUp(slot, rig);
    }

    /// <summary>
    /// <paramref name="slot"/>'s enemy texture place.
    /// </summary>
    private (int OriginX, int OriginY, int X, int Y) EnemyPlace(int slot)
    {
        BattleState state = _encounter.State;
        // Texture places are computed once for the whole set, from the slots filled at that
        // moment. Empty slots pass enemy type -1.
        _enemyPlaces ??= GearRigSource.EnemyTexturePlaces(
            _disc.DirectoryFile(13, _enemySet * 2 + 1),
            s => state[s].Filled ? state[s].EnemyType : -1);
        if (!_enemyPlaces.TryGetValue(slot, out (int OriginX, int OriginY, int X, int Y) place))
        {
            throw new GearProgramException(
                $"Slot {slot}: enemy type {state[slot].EnemyType} of set {_enemySet} is set up as a Gear, but the battle loader 801e6314 gives it no texture place (its roster entry is no Gear entry the walk reaches).");
        }

        return place;
    }

    /// <summary>Attaches a loaded rig to slot.</summary>
    private GearController SetUp(int slot, GearRigData rig)
    {
        Rigs[slot] = rig;
        GearSkeleton skeleton = GearSkeleton.FromRig(rig);
        // The slot's earlier blocks go back to the heap before the new ones are taken, so a
        // re-set-up does not hold both.
        SetUpBlocks[slot]?.Release(Heap);
        // The rig shares its blocks when bit 2 of the configuration halfword at +12 is clear.
        bool shared = (BinaryPrimitives.ReadUInt16LittleEndian(rig.Configuration.AsSpan(12)) & 0x4) == 0;
        (int OriginX, int OriginY, int X, int Y)? texture = slot < 3
            ? PartyPlace(slot)
            : slot == AbilitySlot
                ? (768, 256, 0, 475)
                : EnemyPlace(slot);
        SetUpBlocks[slot] = GearSetupHeap.SetUp(
            Heap, rig, skeleton, $"slot {slot}", 2, true, PacketKernel, shared, texture);
        GearController controller = new()
        {
            Skeleton = skeleton,
            Name = $"slot {slot}",
            Slot = slot,
        };
        // Animations below 80 (50h) come from the rig. Animations 80 and up come from the bundle
        // loaded for this controller.
        controller.Programs = animation => animation < 80
            ? rig.Program(animation)
            : BundleProgram(controller, animation);
        // The arena word is truncated to 16 bits, so a value of 0x8000 or more arrives negative.
        controller.Configure(rig.Configuration, (short)ArenaWord(0x344));
        controller.Initialize();

        // A nonzero byte 52 makes DrawGear draw the Gear and puts it in the update loops. Trade
        // moves this byte between the swapped Gears.
        controller.Set8(52, 1);

        skeleton.Set8(0, 6, 1);

        Controllers[slot] = controller;
        return controller;
    }

    /// <summary>Sets up a slot's Gear and starts it.</summary>
    public void Board(int slot)
    {
        Vm.Start(SetUp(slot), 0, 0);
    }

    /// <summary>
    /// Effect sub 46h: reads the ability Gear's files and clears the signal counts.
    /// </summary>
    public void LoadAbilityGear(int number)
    {
        BattleEffectVm effects = Effects ?? throw new GearProgramException(
            "Effect sub 46h (800b61f8): the effect interpreter (800d36bc) is not connected.");
        // This count and ProgramsEnded restart together. ProgramEnded releases the ability Gear on
        // the second end after each load.
        effects.GearSignals = 0;

        _loadedModel = GearRigSource.AbilityGear(_disc, number);
        ProgramsEnded = 0;
    }

    /// <summary>
    /// Effect sub 47h: animation 2 sets up the loaded ability Gear and fires it at the
    /// actor; any other animation runs on the ability Gear at the target mask.
    /// </summary>
    public void StartAbilityGear(int animation, int actorSlot, int targetMask)
    {
        if (animation == 2)
        {
            // The ability Gear is set up anew and started at animation 0, then animation 2 runs at
            // the actor alone. Actor slot 3 gives mask 8.
            GearController c = SetUp(AbilitySlot, _loadedModel
                ?? throw new GearProgramException("Effect sub 47h (800b62c8): no ability Gear files were read (800a96b4, sub 46h)."));
            Vm.Start(c, 0, 0);
            Animate(AbilitySlot, 1 << actorSlot, 2);
        }
        else
        {
            Animate(AbilitySlot, targetMask, animation);
        }
    }

    /// <summary>Releases the ability Gear.</summary>
    public void FreeAbilityGear()
    {
        Vm.Release(AbilitySlot);
    }

    /// <summary>Starts every participant's controller.</summary>
    public void StartPrograms()
    {
        // Only participant slots 0..10 start here. The ability Gear, clones and the arena start
        // elsewhere.
        for (int slot = 0; slot < 11; slot++)
        {
            if (Controllers[slot] != null)
            {
                Vm.Start(Controllers[slot]!, 0, 0);
            }
        }
    }

    /// <summary>
    /// Animations 50h and up, the program the controller's bundle carries.
    /// </summary>
    private static byte[] BundleProgram(GearController controller, int animation)
    {
        if (controller.Bundle is not GearBundle bundle)
        {
            throw new GearProgramException(
                $"Gear {controller.Name}: animation {animation:x} comes from the Gear effect bundle (+0c), none loaded.");
        }

        byte[]? program = bundle.Program(animation);
        if (program == null)
        {
            throw new GearProgramException(
                $"Gear {controller.Name}: animation {animation:x} has no program in bundle file {bundle.File} (part 0 holds {bundle.Animation.Length} entries: {string.Join(",", bundle.Animation.Select(a => a.Length))}; 800aa9b8 reads entry n - 4eh of +0c +4).");
        }

        return program;
    }

    /// <summary>
    /// Begins a controller's action: marks it acting and starts the animation.
    /// </summary>
    public void StartAction(int slot, int animation, int target)
    {
        GearController controller = Controllers[slot]
            ?? throw new GearProgramException($"Slot {slot} has no Gear controller.");
        // Acting and the cleared end flag are set before the start, so an end raised during
        // Vm.Start is not lost.
        Acting = slot;
        ActionEnded = false;
        Target = target;
        ActingGear = slot;
        // Any event action still open in this slot is ended before byte 53 is cleared, because the
        // check reads byte 53.
        ReportReplacedEventAction(slot);
        // Byte 53 is nonzero only for event actions started by EventAction.
        controller.Set8(53, 0);
        Vm.Start(controller, animation, target);
    }

    /// <summary>
    /// Swaps two slots' Gears, with their rigs and set-up blocks.
    /// </summary>
    public void Trade(int actor, int source)
    {
        GearController[] controllers = Controllers;
        GearController? wears = Gear(actor)
            ?? throw new GearProgramException($"800aa79c: slot {actor} has no Gear controller (800d3368).");
        GearController? worn = Gear(source)
            ?? throw new GearProgramException($"800aa79c: the copied slot {source} has no Gear controller (800d3368).");
        // The outgoing Gear stops drawing and the incoming one starts. Rigs and set-up blocks swap
        // with the controllers, so each Gear keeps its own blocks.
        wears.Set8(52, 0);
        worn.Set8(52, 1);
        controllers[actor] = worn;
        controllers[source] = wears;
        (Rigs[actor], Rigs[source]) = (Rigs[source], Rigs[actor]);
        (SetUpBlocks[actor], SetUpBlocks[source]) = (SetUpBlocks[source], SetUpBlocks[actor]);
    }

    /// <summary>Generic controller start at the named slot/target.</summary>
    public void Animate(int slot, int mask, int animation)
    {
        // Only the low 16 bits of slot and mask are used.
        ActingGear = slot & 0xFFFF;
        Target = mask & 0xFFFF;
        GearController? controller = Gear(slot & 0xFFFF)
            ?? throw new GearProgramException($"800aa320: slot {slot} has no Gear controller (800d3368).");
        ReportReplacedEventAction(slot & 0xFFFF);
        controller.Set8(53, 0);
        Vm.Start(controller, animation, Target);
    }

    /// <summary>Sub 33h's controller start: like <see cref="Animate"/>, but its end is reported.</summary>
    public void EventAction(int slot, int mask, int action, Action ended)
    {
        ActingGear = slot & 0xFFFF;
        Target = mask & 0xFFFF;
        GearController? controller = Gear(slot & 0xFFFF)
            ?? throw new GearProgramException($"800aa384: slot {slot} has no Gear controller (800d3368).");
        // Byte 53 marks the start as an event action, so a later start in this slot reports its
        // end at once.
        controller.Set8(53, 1);
        (Effects ?? throw new GearProgramException(
            "800aa384: the effect interpreter's task count (80059464) is not connected.")).OpenTaskCount();
        // The stored end replaces any earlier one held for this slot.
        _eventEnds[slot & 0xFFFF] = ended;
        Vm.Start(controller, action, Target);
    }

    /// <summary>Starting a second action in a slot ends the first at once.</summary>
    private void ReportReplacedEventAction(int slot)
    {
        GearController? controller = Gear(slot);
        // The end is removed before it runs, so it fires at most once even if the callback starts
        // another action here.
        if (controller is { } && controller.U8(53) != 0 && _eventEnds.Remove(slot, out Action? end))
        {
            end();
        }
    }

    /// <summary>A program's end: the acting action window's, or an event action's.</summary>
    private void ActionDone(int slot)
    {
        if (slot == Acting)
        {
            ActionEnded = true;
        }

        // As above, the end is removed first so it runs once.
        if (_eventEnds.Remove(slot, out Action? end))
        {
            end();
        }
    }

    /// <summary>
    /// Animates a slot at a target mask, unless the slot is the mask's first
    /// target; the acting pair is restored afterwards.
    /// </summary>
    public void TargetAnimation(int slot, int mask, int animation)
    {
        (int actingGear, int target) = (ActingGear, Target);
        ActingGear = slot & 0xFFFF;
        Target = mask & 0xFFFF;
        GearController? controller = Gear(slot & 0xFFFF)
            ?? throw new GearProgramException($"800aa454: slot {slot} has no Gear controller (800d3368).");
        ReportReplacedEventAction(slot & 0xFFFF);
        controller.Set8(53, 0);
        int first = 0;
        // This finds the lowest set bit of the mask in 0..12, or 13 when none is set. Mask 0x18
        // gives 3.
        while (first < 13 && (Target & (1 << first)) == 0)
        {
            first++;
        }

        // A slot that is itself the mask's first target is not started. Its byte 53 is still
        // cleared.
        if ((slot & 0xFFFF) != first)
        {
            Vm.Start(controller, animation, Target);
        }

        (ActingGear, Target) = (actingGear, target);
    }

    /// <summary>The action's target mask.</summary>
    public int Target { get; private set; }

    /// <summary>
    /// One frame: run the controllers, step the camera tracks, attach the
    /// live Gears, draw, publish.
    /// </summary>
    public void Frame()
    {
        // The pulse steps before the controllers run, so every Gear drawn this frame uses the same
        // back colour.
        StepPulse();

        BattlingMatrix view = DrawView();

        for (int slot = 0; slot < Controllers.Length; slot++)
        {
            if (Controllers[slot] != null)
            {
                Vm.Frame(Controllers[slot]!, 1, 0);
            }
        }

        // The half this frame builds.
        _buffer = 1 - _buffer;

        if (Camera.TracksRunning)
        {
            Camera.UpdateTracks(Vm.TrackPool, 1, _buffer, this, _terrain);
        }

        for (int slot = 0; slot < Controllers.Length; slot++)
        {
            GearController? controller = Controllers[slot];
            // A controller whose byte 92 is 0xFF is not attached this frame.
            if (controller != null && controller.U8(92) < 0xFF)
            {
                Vm.Attach(controller);
            }
        }

        DrawGears(view, _buffer);
        Publish();
    }

    /// <summary>
    /// Copies the Gears' root positions into the encounter's participants.
    /// </summary>
    public void Publish()
    {
        BattleState state = _encounter.State;
        for (int slot = 0; slot < 11; slot++)
        {
            GearSkeleton? skeleton = Controllers[slot]?.Skeleton;
            if (skeleton != null)
            {
                // There are 64 Gear units to a world unit, and Y is negated. A root field at 96 of
                // 128 publishes Y = -2.0.
                state[slot].Position = new Vector3(
                    skeleton.S32(0, 92) / 64.0f,
                    -skeleton.S32(0, 96) / 64.0f,
                    skeleton.S32(0, 100) / 64.0f);
            }
        }
    }

    /// <summary>The floor's answer for a position.</summary>
    public (int Plane, int Ground) Ground(int x, int y, int z, int hint)
    {
        return _terrain.Ground(x, y, z, hint);
    }

    /// <summary>
    /// Looks up the floor under a position, stores the plane in the controller
    /// and returns the ground height.
    /// </summary>
    public int FollowGround(GearController controller, int x, int y, int z)
    {
        (int plane, int ground) = _terrain.Ground(x, y, z, controller.S16(30));
        // Field 30 holds the plane and is passed back as the next lookup's hint.
        controller.Set16(30, plane);
        return ground;
    }

    /// <summary>The landing lookup: like <see cref="FollowGround"/> at height zero.</summary>
    public int LandingGround(GearController controller, int x, int z)
    {
        (int plane, int ground) = _terrain.Ground(x, 0, z, controller.S16(30));
        controller.Set16(30, plane);
        return ground;
    }

    /// <summary>
    /// The low 15 bits of one draw from the battle's random source.
    /// </summary>
    public int Random()
    {
        // The result is 0..32767.
        return _random() & 0x7FFF;
    }

    /// <summary>A 16-bit word of the arena configuration.</summary>
    public int ArenaWord(int offset)
    {
        if ((uint)(offset + 2) > (uint)_arena.Length)
        {
            throw new GearProgramException(
                $"Arena configuration word +{offset:x} is outside its {_arena.Length} bytes.");
        }

        // The word is read little-endian and unsigned, 0..65535. Callers cast it to short when
        // they need a sign.
        return _arena[offset] | _arena[offset + 1] << 8;
    }

    /// <summary>
    /// A timeline effect record (type 01): spawns an effect at a point of the
    /// Gear's (or its first target's) skeleton, optionally following it.
    /// </summary>
    private void TimelineEffect(GearController c, byte[] data, int at)
    {
        int effect = data[at + 3];
        if ((data[at + 4] & 0x80) != 0)
        {
            // Adding 0xFFFF and truncating to short subtracts one. Effect 3 with a character byte
            // of 5 gives 0x10007, which truncates to 7. A byte of 0 on effect 0 gives -1, and the
            // record is skipped.
            effect = (short)(effect + EntityRecordFields.ReadByte(_encounter.State[c.Slot].Character, 257 + effect) + 0xFFFF);
            if (effect < 0)
            {
                return;
            }
        }

        if (GearVm.TraceGear)
        {
            Console.WriteLine($"GTRACE effect {c.Name} records={c.Skeleton.Count} target={FirstTarget()} bytes={Convert.ToHexString(data, at, 20)}");
        }

        GearController source = c;
        int home = -1;
        // Bit 7 of byte 12 or byte 4 anchors the effect at the first target. A target with no Gear
        // lends only its home position, with this Gear's rotation.
        if ((data[at + 12] & 0x80) != 0 || (data[at + 4] & 0x80) != 0)
        {
            int first = FirstTarget();
            GearController? target = Gear(first);
            if (target != null)
            {
                source = target;
            }
            else
            {
                home = first;
            }
        }

        BattlingMatrix frame = Frame(source, data[at + 5]);
        if (home >= 0)
        {
            (int homeX, int homeY, int homeZ) = Home(home);
            // Only the low 16 bits of the home position are kept, zero-extended.
            frame.Tx = homeX & 0xFFFF;
            frame.Ty = homeY & 0xFFFF;
            frame.Tz = homeZ & 0xFFFF;
        }

        BattlingVector point = BattlingMath.ApplyShort(frame, S16(data, at + 6), S16(data, at + 8), S16(data, at + 10), true);
        short x = (short)point.X;
        short y = (short)point.Y;
        short z = (short)point.Z;
        // The low 7 bits of byte 12 pick the height. Mode 1 keeps this Gear's root height. Mode 2
        // takes the arena's point and drops it onto the floor plane under it.
        switch (data[at + 12] & 0x7F)
        {
            case 1:
                y = c.S16(96);
                break;
            case 2:
                x = (short)ArenaWord(0x4DC);
                y = (short)ArenaWord(0x4DE);
                z = (short)ArenaWord(0x4E0);
                int plane = _terrain.Scan(x, z);
                y = (short)_terrain.PlaneHeight(plane, x, y, z);
                break;
        }

        // A nonzero byte 13 makes the heading absolute. Otherwise the heading is relative to the
        // root's field 86, plus 1024.
        int heading = data[at + 13] != 0
            ? S16(data, at + 14)
            : c.Skeleton.S16(0, 86) + S16(data, at + 14) + 1024;
        // The record's scale is multiplied by field 28, then shifted right by 8. 512 with a field
        // of 0x1000 gives 0x2000.
        int scale = S16(data, at + 16) * c.S16(28) >> 8;
        // The bank is resolved before the result filter, so a missing bank throws even for an
        // effect the filter would drop.
        SpriteBank bank = data[at + 18] == 0
            ? (CommonSet ?? throw new GearProgramException("The common effect bank (8006be10) is not connected to the Gears."))
            : (Effects?.BoundSet ?? throw new GearProgramException("Gear " + c.Name + ": timeline effect from frame set 8005a474 before anything was bound there (05's bundle, a cast)."));
        if (!Passes(FirstTarget(), data[at + 4]))
        {
            return;
        }

        BattleEffectVm effects = Effects ?? throw new GearProgramException("The Gears have no effect interpreter (80023fd8).");
        BattleEffectTask task = effects.SpawnFree(bank, effect, x, y, z, $"gear {c.Name} effect {effect}",
            data[at + 18] != 0 ? effects.FrameSetRecord : effects.CommonSetRecord);
        effects.SetHeading(task, (short)heading);
        effects.Direction(task, (short)heading);
        effects.SetScale(task, (short)scale);
        // A zero byte 19 spawns the effect in place without following.
        if (data[at + 19] == 0)
        {
            return;
        }

        // The record's fields are read now, so the follow closure does not depend on later
        // contents of data.
        int record = data[at + 5];
        int offsetX = S16(data, at + 6);
        int offsetY = S16(data, at + 8);
        int offsetZ = S16(data, at + 10);
        int ground = data[at + 12];
        task.Follow = t =>
        {
            BattlingMatrix followed = Frame(c, record);
            BattlingVector place = BattlingMath.ApplyShort(followed, offsetX, offsetY, offsetZ, true);
            // Any nonzero byte 12, including one with only bit 7 set, follows at this Gear's root
            // height.
            int height = ground != 0 ? c.S16(96) : place.Y;
            // The task stores positions in 16.16 fixed point.
            t.Set32(0, place.X << 16);
            t.Set32(4, height << 16);
            t.Set32(8, place.Z << 16);
        };
    }

    /// <summary>
    /// A skeleton record's world frame: the root for record 0, else the root
    /// composed with the record's matrix (read past the skeleton when needed).
    /// </summary>
    private BattlingMatrix Frame(GearController c, int record)
    {
        GearSkeleton skeleton = c.Skeleton;
        BattlingMatrix root = skeleton.Matrix(0, 12);
        if (record == 0)
        {
            return root;
        }

        // A record past the skeleton's count is read from heap bytes beyond the skeleton block.
        BattlingMatrix? bone = record < skeleton.Count ? skeleton.Matrix(record, 44) : PastSkeleton(c, record);
        if (bone is not BattlingMatrix part)
        {
            // Bytes not yet written leave only the root's translation, with a zero rotation.
            return new BattlingMatrix { Tx = root.Tx, Ty = root.Ty, Tz = root.Tz };
        }

        BattlingMath.Compose(root, part, out BattlingMatrix frame);
        return frame;
    }

    /// <summary>
    /// A matrix retail reads past the skeleton's block, from the heap's bytes;
    /// null where those bytes are packet memory not yet written.
    /// </summary>
    private BattlingMatrix? PastSkeleton(GearController c, int record)
    {
        GearSkeleton skeleton = c.Skeleton;
        int slot = Array.IndexOf(Controllers, c);
        GearSetupHeap? blocks = slot >= 0 ? SetUpBlocks[slot] : null;
        if (blocks == null)
        {
            throw new GearProgramException(
                $"Gear {c.Name}: skeleton record {record} of {skeleton.Count}: retail reads past the skeleton's heap block (8009ec4c), and this Gear's set-up blocks are not on the battle heap.");
        }

        // Skeleton records are 124 bytes, with the matrix at +44. Record 5 starts its matrix at 5
        // * 124 + 44 = 664.
        uint address = blocks.Skeleton + (uint)(record * 124 + 44);
        byte[] bytes = new byte[32];
        short H(int offset) => BramezoBinary.S16(bytes, offset);
        int W(int offset) => BramezoBinary.S32(bytes, offset);
        for (int i = 0; i < bytes.Length; i++)
        {
            // The padding halves of the matrix and translation are not read.
            if (i is 18 or 19 or 22 or 23 or 26 or 27 or 30 or 31)
            {
                continue;
            }

            byte? value = Heap.ByteAt(address + (uint)i, out string writer);
            // A null byte in this Gear's own packet memory, whose state is 1, means the packet has
            // not been written yet. The matrix is then treated as absent rather than as an error.
            if (value == null && blocks.Owns(writer))
            {
                var block = blocks.Blocks.Find(x => x.Item5.Name == writer);
                if (block.Item5 is GearPacketMemory memory && memory.State[(int)address + i - (int)block.Item2] == 1)
                {
                    return null;
                }
            }

            if (value == null || !blocks.Owns(writer))
            {
                string why;
                if (value == null)
                {
                    var block = blocks.Blocks.Find(x => x.Item5.Name == writer);
                    why = block.Item5 is GearPacketMemory memory
                        ? $"{memory.Why((int)address + i - (int)block.Item2)} (block +{address + (uint)i - block.Item2:x})."
                        : "those bytes are not modelled.";
                }
                else
                {
                    why = "past the Gear's own set-up blocks, where the battle's other allocations are not modelled in retail order.";
                }

                throw new GearProgramException(
                    $"Gear {c.Name}: skeleton record {record} of {skeleton.Count}: retail reads the matrix at skeleton +{address - blocks.Skeleton:x}h ({address - blocks.Skeleton - (uint)(skeleton.Count * 124):x}h past its block, 800ae42c / 800afc9c), byte +{i:x} in {writer}: {why}");
            }

            bytes[i] = value.Value;
        }

        return new BattlingMatrix
        {
            M00 = H(0),
            M01 = H(2),
            M02 = H(4),
            M10 = H(6),
            M11 = H(8),
            M12 = H(10),
            M20 = H(12),
            M21 = H(14),
            M22 = H(16),
            Tx = W(20),
            Ty = W(24),
            Tz = W(28),
        };
    }

    /// <summary>The first slot of the target mask (13 when none).</summary>
    private int FirstTarget()
    {
        int first = 0;
        // This returns 13 when no bit in 0..12 is set.
        while (first < 13 && (Targets >> first & 1) == 0)
        {
            first++;
        }

        return first;
    }

    private static short S16(byte[] data, int at) => BramezoBinary.S16(data, at);

    /// <summary>The effect interpreter's pending task count.</summary>
    public int Pending()
    {
        return (Effects ?? throw new GearProgramException(
            "Gear 800bf6f8: the effect interpreter's task count (80059464) is not connected.")).PendingTasks;
    }

    /// <summary>A program's end (sub 34h).</summary>
    public void EndAction(int slot)
    {
        Effects?.CloseTaskCount();
        ActionDone(slot);
    }

    /// <summary>The controller at a slot, if any.</summary>
    public GearController? Gear(int slot)
    {
        if ((uint)slot >= (uint)Controllers.Length)
        {
            throw new GearProgramException(
                $"Gear slot {slot} is outside the battle's controllers (800d3368, 20h).");
        }

        return Controllers[slot];
    }

    /// <summary>Places a clone in the first free clone slot, with its source's rig.</summary>
    public int AddGear(GearController clone)
    {
        // Clones take slots 19..30. The arena slot is never given out.
        for (int slot = 19; slot < ArenaSlot; slot++)
        {
            if (Controllers[slot] == null)
            {
                Controllers[slot] = clone;
                // Byte 33 of a clone names its source slot, and the clone shares that slot's rig.
                Rigs[slot] = Rigs[clone.U8(33)];
                return slot;
            }
        }

        throw new GearProgramException(
            "Gear " + clone.Name + ": no free clone slot 13h..1eh (800ab8d8 runs on with slot 1fh).");
    }

    /// <summary>Removes a slot's controller and frees its set-up blocks.</summary>
    public void RemoveGear(int slot)
    {
        Controllers[slot] = null!;
        // Only clone slots drop their rig. Participant slots keep theirs for a later set-up.
        if (slot >= 19)
        {
            Rigs[slot] = null;
        }

        SetUpBlocks[slot]?.Release(Heap);
        SetUpBlocks[slot] = null;
    }

    /// <summary>Stops an emitter past the controller's own: writes -1 into the emitter block.</summary>
    public void StopEmitterPast(GearController c, int index)
    {
        string where = $"Gear {c.Name}: timeline emitter {index} of {c.Emitters.Length} (800ae824 -> 800a3484: -1 at +110 + 70h * {index})";
        GearSetupHeap blocks = SetUpBlocks[c.Slot]
            ?? throw new GearProgramException($"{where}: the set-up's heap blocks of slot {c.Slot} are not modelled.");
        int emitters = blocks.Blocks.FindIndex(b => b.Item1 == "emitters");
        if (emitters < 0)
        {
            throw new GearProgramException(
                where + ": the Gear has no emitter block (+10c 0: 800aa6e0 leaves +110 as the controller block held it, which is not modelled).");
        }

        try
        {
            // Emitters are 112 bytes apart in the emitter block, and -1 goes into the first
            // halfword of the indexed one.
            Heap.WriteHalf(blocks.Blocks[emitters].Item2 + (uint)(112 * index), 0xFFFF, where);
        }
        catch (KernelHeapUnknownException e)
        {
            throw new GearProgramException(e.Message);
        }
    }

    /// <summary>The target mask.</summary>
    public int Targets => Target;

    /// <summary>The slot the current animation runs at.</summary>
    public int ActingGear { get; private set; }

    /// <summary>A slot's home position in Gear units.</summary>
    public (int, int, int) Home(int slot)
    {
        // The unsigned compare sends negative slots, as well as slots 11 and up, to the action
        // records. Each coordinate is truncated to short.
        if ((uint)slot >= 11)
        {
            try
            {
                var home = _encounter.State.Records.Home(slot, $"The home of slot {slot:x} (800c3eb0 + {slot:x} * 1ch)");
                return ((short)home.Item1, (short)home.Item2, (short)home.Item3);
            }
            catch (InvalidOperationException e)
            {
                throw new GearProgramException(e.Message);
            }
        }

        Vector3 position = _encounter.State[slot].Home;
        // This mirrors Publish: world units times 64, with Y negated, rounded to the nearest unit.
        return ((int)Math.Round(position.X * 64f), (int)Math.Round(-position.Y * 64f), (int)Math.Round(position.Z * 64f));
    }

    /// <summary>Counts a hit and shows it.</summary>
    public void HitCue()
    {
        Hits++;
        HitDisplay?.Invoke();
    }

    /// <summary>A slot's action result.</summary>
    public int ActionResult(int slot)
    {
        return (Results ?? throw new GearProgramException(
            "The Gear host has no action records (800c4000) connected.")).Invoke(slot);
    }

    /// <summary>The kind of an action record.</summary>
    public int NextActionKind(int record)
    {
        return (RecordKind ?? throw new GearProgramException(
            "The Gear host has no action records (800c3eb0) connected.")).Invoke(record);
    }

    /// <summary>Hit cues so far.</summary>
    public int Hits { get; private set; }

    /// <summary>Loads a Gear effect bundle.</summary>
    public object LoadBundle(int index, int argument)
    {
        return GearBundle.Load(_disc, Overlay, index, argument);
    }

    /// <summary>The disc is never busy here.</summary>
    public bool DiscBusy()
    {
        return false;
    }

    /// <summary>Whether the controller's bundle is prepared.</summary>
    public bool BundlePrepared(GearController controller)
    {
        return controller.Bundle is GearBundle bundle && bundle.Prepared;
    }

    /// <summary>
    /// Prepares the controller's bundle: binds its frame set to the effect
    /// interpreter and presents it.
    /// </summary>
    public void PrepareBundle(GearController controller)
    {
        GearBundle bundle = controller.Bundle as GearBundle
            ?? throw new GearProgramException("Gear " + controller.Name + ": 05 prepares a bundle that is not one.");
        bundle.Prepared = true;
        byte[][]? drawing = bundle.Drawing;
        if (drawing != null && drawing.Length > 0 && drawing[0].Length != 0)
        {
            BattleEffectVm effects = Effects
                ?? throw new GearProgramException("Gear " + controller.Name + ": 05 binds frame set 8005a474 without the effect interpreter.");
            // Only a bundle whose first drawing part is non-empty rebinds the frame set. Otherwise
            // the earlier binding stays.
            effects.BoundSet = new SpriteBank(drawing[0]);
            effects.NoteAttach(effects.BoundSet);
            effects.FrameSetRecord.Origin = (896, 256);
            effects.FrameSetRecord.Clut = (0, 464);
        }

        // With no presentation connected the sounds count as not registered. Byte 99 records the
        // answer, so ReleaseBundle releases only bundles that were presented.
        bundle.SoundsRegistered = BundlePresentation?.Invoke(controller.Slot, bundle) ?? false;
        controller.Set8(99, bundle.SoundsRegistered ? 1 : 0);
    }

    /// <summary>Releases a presented bundle.</summary>
    public void ReleaseBundle(GearController controller)
    {
        if (controller.Bundle is GearBundle bundle && controller.U8(99) != 0)
        {
            BundleRelease?.Invoke(controller.Slot, bundle);
        }
    }

    /// <summary>The prepared ability.</summary>
    public int AbilityResource
    {
        get => _encounter.State.PreparedAbility;
        set => _encounter.State.PreparedAbility = value;
    }

    /// <summary>The requested ability.</summary>
    public int AbilityRequest { get; set; }

    /// <summary>Whether the requested ability was cast.</summary>
    public bool AbilityCast { get; set; }

    /// <summary>Requests an ability.</summary>
    public void RequestAbility(int id)
    {
        AbilityRequest = id & 0xFFFF;
        AbilityCast = false;
    }

    /// <summary>
    /// Frees every participant's bundle once none is busy and no effect task
    /// is pending.
    /// </summary>
    public bool ReleaseBundles()
    {
        for (int slot = 0; slot < 11; slot++)
        {
            GearController? controller = Controllers[slot];
            // A nonzero byte 56 on any participant blocks the release. Nothing is freed until all
            // are idle and no effect task is pending.
            if (controller != null && controller.U8(56) != 0)
            {
                return false;
            }
        }

        if (Pending() != 0)
        {
            return false;
        }

        for (int slot = 0; slot < 11; slot++)
        {
            if (Controllers[slot] != null)
            {
                Vm.FreeBundle(Controllers[slot]!);
            }
        }

        return true;
    }

    /// <summary>
    /// A pose file: the rig's below 40h, the bundle's below FEh, else the
    /// controller's stance (recomputed for FFh).
    /// </summary>
    public byte[] Pose(GearController controller, int pose, out bool held)
    {
        held = false;
        // Poses below 0x40 come from the rig, and 0x40..0xFD from the bundle. 0xFE uses the
        // current stance, and 0xFF recomputes it first. Bit 7 of the stance marks it held, and the
        // low 7 bits pick the rig pose.
        if (pose < 0x40)
        {
            return GearVm.RigPose(controller, pose);
        }

        if (pose < 0xFE)
        {
            return (controller.Bundle as GearBundle
                ?? throw new GearProgramException($"Gear {controller.Name}: pose {pose:x2} from the bundle (+18) with none loaded.")).Pose(pose);
        }

        if (pose == 0xFF)
        {
            Stance(controller);
        }

        int stance = controller.U8(42);
        held = (stance & 0x80) != 0;
        return GearVm.RigPose(controller, stance & 0x7F);
    }

    /// <summary>Picks the controller's stance from its participant's state.</summary>
    private void Stance(GearController controller)
    {
        BattleParticipant participant = _encounter.State[controller.Slot];
        // A participant is weak below one eighth of max HP, compared unsigned, and only while bit
        // 0 of the character's status is clear. Max HP 800 makes HP 99 weak and 100 not.
        bool weak = (ulong)participant.Hp < (ulong)(participant.MaxHp >>> 3) && (participant.Character.Status36 & 1) == 0;
        int state = ((participant.Status7c & 0x400) != 0 ? 1 : 0) | (weak ? 2 : 0) | (participant.AttackLevel == 4 ? 4 : 0);
        int flags = controller.U16(74);
        int stance = -1;
        // The priority is stance 27, then 6, then 1. When none applies, byte 42 keeps its earlier
        // value, bit 7 included.
        if ((state & 4) != 0 && (flags & 0x100) != 0)
        {
            stance = 27;
        }
        else if ((state & 2) != 0 && (flags & 0x80) != 0)
        {
            stance = 6;
        }
        else if ((flags & 0x400) == 0)
        {
            stance = 1;
        }

        if (stance >= 0)
        {
            controller.Set8(42, stance);
        }

        // Bit 7 is set on top of whichever stance stands.
        if ((state & 1) != 0)
        {
            controller.Set8(42, controller.U8(42) | 0x80);
        }
    }

    /// <summary>The battle's entry mode.</summary>
    public int EntryMode { get; set; }

    /// <summary>Whether the battle was entered by a jump.</summary>
    public bool JumpFlag => EntryMode != 0;

    /// <summary>The defeated slots.</summary>
    public int SlotMask => _encounter.State.DefeatedMask & 0xFFFF;

    /// <summary>A slot's row byte.</summary>
    public int Station(int slot)
    {
        return _encounter.State[slot].Row & 0xFF;
    }

    /// <summary>The count of the formation row a slot's row byte names.</summary>
    public int StationFlag(int slot)
    {
        // Row bytes name formation rows from 24 on. Row byte 2 reads row 26.
        int row = (_encounter.State[slot].Row & 0xFF) + 24;
        FormationRow[] rows = _encounter.State.Formations;
        if ((uint)row >= (uint)rows.Length)
        {
            throw new GearProgramException(
                $"Gear 61: slot {slot}'s row byte names formation row {row:x}, past 800d301c's {rows.Length}.");
        }

        return rows[row].Count & 0xFF;
    }

    /// <summary>Programs ended since the ability Gear was loaded.</summary>
    public int ProgramsEnded { get; private set; }

    /// <summary>Counts a program's end; the second releases the ability Gear.</summary>
    public void ProgramEnded()
    {
        // The count wraps as a 16-bit value.
        ProgramsEnded = (short)(ProgramsEnded + 1);
        if (Effects != null)
        {
            Effects.GearSignals = (short)(Effects.GearSignals + 1);
        }
        else
        {
            throw new GearProgramException("Gear 74 (800bf998): the effect interpreter (800d36bc) is not connected.");
        }

        // The release happens only when the count is exactly 2. Later ends do not release again.
        if (ProgramsEnded == 2)
        {
            Vm.Release(AbilitySlot);
        }
    }

    /// <summary>Effect sounds are not stopped here.</summary>
    public void StopEffectSounds()
    {
    }

    /// <summary>The current pulse value.</summary>
    public short Pulse { get; private set; }

    /// <summary>The slots drawn with the pulsing back colour.</summary>
    public int BackMask => _encounter.MarkerMask;

    /// <summary>Advances the pulse and refreshes the back colour.</summary>
    private void StepPulse()
    {
        // The angle advances 128 per frame and wraps as a short.
        _pulseAngle += 128;
        Pulse = PulseOf(_pulseAngle);
        for (int i = 0; i < 3; i++)
        {
            _pulseBack[i] = PulseColour(Pulse, 32, _arena[0x474 + i]);
        }
    }

    /// <summary>Starts the pulse at a frame count.</summary>
    public void StartPulse(int frames)
    {
        if (frames <= 0)
        {
            return;
        }

        // StepPulse adds another 128, so the angle ends at frames * 128. Three frames give 384.
        _pulseAngle = (short)((frames - 1) * 128);
        StepPulse();
    }

    /// <summary>The pulse value of an angle: (cos + 4096) / 32.</summary>
    public static short PulseOf(short angle)
    {
        int value = BattlingMath.Cos(angle) + 4096;
        // Adding 31 before the shift makes negative values round toward zero, as division by 32
        // does. -33 gives -1.
        return (short)((value < 0 ? value + 31 : value) >> 5);
    }

    /// <summary>A colour component lifted by the pulse, clamped to 255.</summary>
    public static byte PulseColour(int pulse, int amplitude, int baseColour)
    {
        int product = (short)amplitude * (short)pulse;
        // The lift is the product divided by 256, rounded toward zero. Pulse 128 with amplitude 32
        // adds 16, so a base of 200 becomes 216.
        int colour = baseColour + ((product < 0 ? product + 255 : product) >> 8);
        // The sum clamps at 255. A base of 250 plus a lift of 32 gives 255.
        return (byte)((short)colour >= 256 ? 255 : colour);
    }

    /// <summary>
    /// A slot's back colour: the pulsing one for marked slots, else the arena's.
    /// </summary>
    public bool TargetBack(int slot, out byte r, out byte g, out byte b)
    {
        // Only slots 0..15 can be marked. Any other slot gets the arena's colour.
        bool marked = slot >= 0 && slot < 16 && (BackMask >> slot & 1) != 0;
        if (marked)
        {
            r = _pulseBack[0];
            g = _pulseBack[1];
            b = _pulseBack[2];
            return marked;
        }

        r = _arena[0x474];
        g = _arena[0x475];
        b = _arena[0x476];
        return marked;
    }

    /// <summary>
    /// <paramref name="light"/>'s position for this frame: the offset through
    /// its owner's bone on the GTE, or the bare offset while the owner is missing.
    /// </summary>
    public static void PlaceLight(GearRibbon light, Func<int, GearSkeleton?> owner, GteRegisters g)
    {
        // A zero width means the light is off, and its position is left as it was.
        if ((short)light.Width == 0)
        {
            return;
        }

        if (light.Owner >= 0)
        {
            GearSkeleton? skeleton = owner(light.Owner);
            if (skeleton != null)
            {
                BattlingMatrix world = skeleton.Matrix(0, 12);
                // The bone index skips the root record, so bone 0 is record 1.
                BattlingMatrix bone = skeleton.Matrix(light.Bone + 1, 44);
                BattlingMath.Compose(world, bone, out BattlingMatrix signal);
                SetMatrix(g, 0, signal);
                g.WriteControl(5, (uint)signal.Tx);
                g.WriteControl(6, (uint)signal.Ty);
                g.WriteControl(7, (uint)signal.Tz);
                g.WriteData(0, (ushort)light.Offset[0] | ((uint)(ushort)light.Offset[1] << 16));
                g.WriteData(1, (uint)(short)light.Offset[2]);
                // The command's results are read back from data registers 25 to 27.
                g.Command(0x4A480012);
                for (int i = 0; i < 3; i++)
                {
                    light.Position[i] = (short)g.Data[25 + i];
                }

                return;
            }
        }

        // Without an owner Gear, the offset itself is the light's position.
        for (int i = 0; i < 3; i++)
        {
            light.Position[i] = (short)light.Offset[i];
        }
    }

    /// <summary>
    /// <paramref name="light"/>'s colour row for a skeleton: the direction
    /// from the skeleton to the light, scaled by the light's width; zero
    /// while the width is zero.
    /// </summary>
    public static (short R, short G, short B) LightRow(
        GearRibbon light, int scale, int lift, GearSkeleton s)
    {
        short width = (short)light.Width;
        if (width == 0)
        {
            return (0, 0, 0);
        }

        // The lift is scaled by field 78 at 12 fractional bits. The Y difference then shifts the
        // lifted root height right by 13.
        int height = (short)lift * ((ushort)scale * s.S16(0, 78) >> 12);
        int x = (short)(light.Position[0] - s.U16(0, 92));
        int y = (short)(light.Position[1] - (s.S32(0, 96) - height >> 13));
        int z = (short)(light.Position[2] - s.U16(0, 100));
        // The added 1 keeps the divisor nonzero when the light sits on the root.
        int distance = BattlingMath.SquareRoot0(x * x + y * y + z * z) + 1;
        // x = 100 at distance 101 with width 100 gives 100 * 4096 / 101 = 4055, then 4055 * 100 /
        // 201 = 2017.
        short Component(int v) => (short)((v * 4096 / distance) * width / (width + distance));
        return (Component(x), Component(y), Component(z));
    }

    /// <summary>
    /// A party slot's texture place: the lowest of three free places, read
    /// from the battle overlay.
    /// </summary>
    private (int OriginX, int OriginY, int X, int Y) PartyPlace(int slot)
    {
        int free = 0;
        // The lowest clear bit of the three is taken and marked used until ReleaseTexturePlaces
        // frees it.
        while (free < 3 && (_texturePlaces >> free & 1) != 0)
        {
            free++;
        }

        if (free == 3)
        {
            throw new GearProgramException(
                $"Slot {slot}: 800bb540 finds no free texture place (800c3666 = {_texturePlaces:x}) and reads past the three at 800c3668.");
        }

        _texturePlaces |= 1 << free;
        // Each place is two signed halfwords in the overlay, four bytes per place. The Y is slot +
        // 0x1C0, so slot 1 gets 449.
        int r = 0x53B78 + free * 4;
        return (BinaryPrimitives.ReadInt16LittleEndian(Overlay.AsSpan(r)),
            BinaryPrimitives.ReadInt16LittleEndian(Overlay.AsSpan(r + 2)), 0, slot + 0x1C0);
    }

    /// <summary>
    /// Frees the texture place <paramref name="keep"/>, or all of them when negative.
    /// </summary>
    public void ReleaseTexturePlaces(int keep)
    {
        // A negative argument clears all three places. Otherwise the named place is cleared and
        // the rest kept, within 16 bits.
        _texturePlaces = keep < 0 ? 0 : (_texturePlaces & ~(1 << keep)) & 0xFFFF;
    }

    /// <summary>
    /// The packet kernel's bounds and order-table shift, read from the executable.
    /// </summary>
    private void ReadPacketBounds()
    {
        byte[] exe = _disc.Executable();
        uint W(uint address) => BinaryPrimitives.ReadUInt32LittleEndian(
            exe.AsSpan(BramezoExecutable.FileOffset(exe, address)));
        PacketKernel.XBound = W(0x800500F8);
        PacketKernel.YBound = W(0x800500FC);
        PacketKernel.OrderShift = (int)W(0x80050100);
    }

    private static void SetMatrix(GteRegisters g, int at, in BattlingMatrix m)
    {
        // Two shorts pack low-first into one word. M22 goes alone into the fifth register.
        static uint P(short a, short b) => (ushort)a | ((uint)(ushort)b << 16);
        g.WriteControl(at, P(m.M00, m.M01));
        g.WriteControl(at + 1, P(m.M02, m.M10));
        g.WriteControl(at + 2, P(m.M11, m.M12));
        g.WriteControl(at + 3, P(m.M20, m.M21));
        g.WriteControl(at + 4, (ushort)m.M22);
    }

    private static BattlingMatrix Matrix(in GteMatrix m) =>
        PsxGte.ToBattlingMatrix(in m);

    /// <summary>
    /// The frame's view transform: the camera's view plus its shake offset.
    /// </summary>
    private BattlingMatrix DrawView()
    {
        GteMatrix m = Camera.View();
        BattlingMatrix matrix = Matrix(in m);
        // The shake adds to the translation.
        BattlePoint tremble = Camera.ShakeOffset;
        matrix.Tx += tremble.X;
        matrix.Ty += tremble.Y;
        matrix.Tz += tremble.Z;

        return matrix;
    }

    /// <summary>
    /// Places the lights, sets the GTE's per-frame constants and draws every
    /// Gear below the arena slot.
    /// </summary>
    public void DrawGears(in BattlingMatrix view, int half)
    {
        GearPacketKernel kernel = PacketKernel;
        GteRegisters g = kernel.Gte;
        foreach (GearRibbon ribbon in Ribbons)
        {
            PlaceLight(ribbon, owner => (uint)owner >= (uint)Controllers.Length
                ? null
                : Controllers[owner]?.Skeleton, g);
        }

        // A missing effect interpreter counts as drawing allowed. A false flag stops after the
        // lights are placed.
        if (!(Effects?.GearsDrawn ?? true))
        {
            return;
        }

        // The geometry offsets go in as 16.16 values.
        g.WriteControl(24, (uint)(Camera.GeomOffsetX << 16));
        g.WriteControl(25, (uint)(Camera.GeomOffsetY << 16));
        g.WriteControl(26, 0x200);
        g.WriteControl(27, (uint)GteDepthCue.Battle.Dqa);
        g.WriteControl(28, (uint)GteDepthCue.Battle.Dqb);
        g.WriteControl(29, 341);
        g.WriteControl(30, 256);
        // The cached colour state is invalidated once per frame, before any Gear is drawn.
        g.RgbcKnown = false;
        Array.Clear(g.ColourCodeKnown);

        // The light colour matrix: the arena's row, then ribbon 0 and ribbon 1.
        BattlingMatrix light = new()
        {
            M00 = (short)ArenaWord(0x46C),
            M10 = (short)ArenaWord(0x46E),
            M20 = (short)ArenaWord(0x470),
            M01 = (short)Ribbons[0].Colour[0],
            M11 = (short)Ribbons[0].Colour[1],
            M21 = (short)Ribbons[0].Colour[2],
            M02 = (short)Ribbons[1].Colour[0],
            M12 = (short)Ribbons[1].Colour[1],
            M22 = (short)Ribbons[1].Colour[2],
        };

        SetMatrix(g, 16, light);

        // The arena slot is left out of this loop.
        for (int slot = 0; slot < ArenaSlot; slot++)
        {
            GearController? controller = Controllers[slot];
            if (controller != null)
            {
                // Clones draw with their source's blocks.
                GearSetupHeap? blocks = SetUpBlocks[slot]
                    ?? (slot >= 19 ? SetUpBlocks[(int)controller.U8(33)] : null);
                if (blocks == null)
                {
                    throw new GearProgramException(
                        $"Gear {controller.Name} (slot {slot}): 8009f844 draws it, and its set-up's blocks (packets, model) are not modelled.");
                }

                byte bgr, bgg, bgb;
                TargetBack(slot, out bgr, out bgg, out bgb);
                // Back colours are shifted left by 4, to 0..4080.
                g.WriteControl(13, (uint)bgr << 4);
                g.WriteControl(14, (uint)bgg << 4);
                g.WriteControl(15, (uint)bgb << 4);

                // Culling is on unless flag 0x40 is set, and it is reset after each Gear so it
                // does not carry over.
                kernel.Cull = (uint)(((controller.U16(74) & 0x40) == 0) ? 1 : 0);
                DrawGear(controller, blocks, view, half);
                kernel.Cull = 0;
            }
        }
    }

    /// <summary>
    /// Filling one skeleton's packet memory.
    /// </summary>
    private void DrawGear(GearController c, GearSetupHeap blocks, in BattlingMatrix view, int half)
    {
        // A zero byte 52 leaves the Gear undrawn. Trade clears it on the Gear it swaps out.
        if (c.U8(52) == 0)
        {
            return;
        }

        GearPacketKernel kernel = PacketKernel;
        GteRegisters g = kernel.Gte;

        kernel.LightsKnown = true;
        (short r0, short g0, short b0) = LightRow(
            Ribbons[0], c.U16(28), c.S16(36), c.Skeleton);
        (short r1, short g1, short b1) = LightRow(
            Ribbons[1], c.U16(28), c.S16(36), c.Skeleton);
        BattlingMatrix rows = new()
        {
            M00 = (short)ArenaWord(0x464),
            M01 = (short)ArenaWord(0x466),
            M02 = (short)ArenaWord(0x468),
            M10 = r0,
            M11 = g0,
            M12 = b0,
            M20 = r1,
            M21 = g1,
            M22 = b1,
        };

        RecordMatrices(view, rows, c.Skeleton, c.U16(28),
            (record, block, signal, screen) =>
            {
                SetMatrix(g, 8, signal);
                SetMatrix(g, 0, screen);
                g.WriteControl(5, (uint)screen.Tx);
                g.WriteControl(6, (uint)screen.Ty);
                g.WriteControl(7, (uint)screen.Tz);
                if (block >= blocks.Objects.Length)
                {
                    throw new GearProgramException(
                        $"Gear {c.Name}: record {record} draws object {block}, past its model's {blocks.Objects.Length} objects (8009f6b0 reads the object table past its end).");
                }

                GearPackets.ModelObject obj = new(blocks.Model, block);
                // A record without packet memory draws into a fresh scratch buffer, two halves in
                // size.
                GearPacketMemory memory = blocks.Packets[record]
                    ?? new GearPacketMemory(
                        $"Gear {c.Name} record {record}: memory at 00000000 (+68 / +6c are 0, 8009eeac)",
                        checked(2 * (int)obj.PacketSize));
                if (blocks.Packets[record] != null
                    && ((half + 1) * (int)obj.PacketSize > memory.Length))
                {
                    throw new GearProgramException(
                        $"Gear {c.Name}: record {record} draws object {block} ({obj.PacketSize:x}h of packets per half) into buffers built for {memory.Length / 2:x}h: retail writes past the block into the next heap block, which is not modelled.");
                }

                GearPackets.DrawObject(kernel, obj, blocks.Objects[block], memory,
                    half * (int)obj.PacketSize,
                    $"Gear {c.Name} record {record} (object {block})");
            });
    }

    /// <summary>
    /// Each drawn record's light and screen matrices: the view composed with
    /// the root, the light rows with the root's rotation, then each record's
    /// own matrix applied to both; axis-switched records keep only the axis.
    /// </summary>
    public static void RecordMatrices(
        in BattlingMatrix view, in BattlingMatrix light, GearSkeleton s, int scale,
        Action<int, int, BattlingMatrix, BattlingMatrix> each)
    {
        BattlingMatrix root = s.Matrix(0, 12);
        BattlingMath.Compose(view, root, out BattlingMatrix world);

        BattlingMatrix lit = default;
        // The light rows are multiplied by the root's matrix at +44, not by its world frame at
        // +12.
        BattlingMath.MulMatrix0(light, s.Matrix(0, 44), ref lit);

        for (int record = 1; record < s.Count; record++)
        {
            int block = s.U16(record, 8);
            /// <summary>
            /// Block 0xFFFF means the record has no object.
            /// </summary>
            if (block == ushort.MaxValue || s.U8(record, 7) == 0)
            {
                continue;                                    // empty or hidden
            }

            BattlingMatrix local = s.Matrix(record, 44);
            BattlingMatrix part = default;
            BattlingMath.MulMatrix0(lit, local, ref part);
            BattlingMath.Compose(world, local, out BattlingMatrix screen);
            /// <summary>
            /// A positive field 82 replaces the rotation with a scale on the diagonal, and the
            /// translation is kept. Value 1 keeps the world's second column. Any other positive
            /// value is a pure scale.
            /// </summary>
            if (s.S16(record, 82) > 0)
            {
                screen.M02 = 0;
                screen.M10 = 0;
                screen.M12 = 0;
                screen.M20 = 0;
                screen.M00 = (short)scale;
                screen.M22 = (short)scale;
                if (s.S16(record, 82) == 1)
                {
                    screen.M01 = world.M01;
                    screen.M11 = world.M11;
                    screen.M21 = world.M21;
                }
                else
                {
                    screen.M01 = 0;
                    screen.M11 = (short)scale;
                    screen.M21 = 0;
                }
            }

            /// <summary>
            /// The callback receives the light matrix first, then the screen matrix.
            /// </summary>
            each(record, block, part, screen);
        }
    }

    /// <summary>
    /// The timeline's ribbon record (type 02): switches a ribbon off, or sets
    /// its owner, bone, colour, offset and width.
    /// </summary>
    private void TimelineRibbon(GearController c, byte[] d, int at)
    {
        int record = d[at + 3];
        // A zero byte 4 switches the ribbon off by zeroing its width. The other fields are kept.
        if (d[at + 4] == 0)
        {
            if (record >= Ribbons.Length)
            {
                throw new GearProgramException(
                    $"Gear {c.Name}: timeline ribbon {record} at 0x{at:x} is switched off past the two ribbons (800d330a + n*14h writes outside them).");
            }

            Ribbons[record].Width = 0;
            return;
        }

        // When a ribbon is switched on, an index past the two ribbons is ignored.
        if (record >= Ribbons.Length)
        {
            return;
        }

        GearRibbon ribbon = Ribbons[record];
        // A nonzero byte 5 leaves the ribbon without an owner, so PlaceLight uses its offset as
        // the position.
        ribbon.Owner = d[at + 5] != 0 ? -1 : c.Slot;
        ribbon.Bone = d[at + 6];
        for (int i = 0; i < 3; i++)
        {
            // Colour bytes are shifted left by 4, to 0..4080, to match the arena row in the light
            // matrix.
            ribbon.Colour[i] = d[at + 7 + i] << 4;
            ribbon.Offset[i] = (short)(d[at + 10 + i * 2] | (d[at + 11 + i * 2] << 8));
        }

        ribbon.Width = d[at + 16] | (d[at + 17] << 8);
    }

    /// <summary>Models' points are always screen-transformed.</summary>
    public bool HasScreenSlots => true;

    /// <summary>Starts one of the script's emitters.</summary>
    public void StartEmitter(GearController c, int index, int mode, byte[] d, int at)
    {
        // Indexes at or above byte 268 are ignored.
        if (index < c.U8(268))
        {
            c.Emitters[index].Set(d[at + 5], mode, d, at);
        }
    }

    /// <summary>VRAM block copies.</summary>
    public Action<int, int, int, int, int, int>? VramMove;

    /// <summary>Receives every sound request the scripts make.</summary>
    public Action<GearSoundRequest>? Sounds;

    /// <summary>The resident sound set's identifier, when connected.</summary>
    public Func<int>? ResidentSet;

    private int? _residentIdentifier;

    /// <summary>Copies a VRAM block.</summary>
    public void MoveImage(int x, int y, int width, int height, int toX, int toY)
    {
        VramMove?.Invoke(x, y, width, height, toX, toY);
    }

    /// <summary>Every sound request the scripts made.</summary>
    public int SoundRequests { get; private set; }

    /// <summary>Forwards one sound request (ignored while detached).</summary>
    private void Sound(uint routine, int identifier, int sound, int value = 0, int ticks = 0)
    {
        SoundRequests++;
        Sounds?.Invoke(new GearSoundRequest(routine, identifier, sound & 0xFFFF, value, ticks));
    }

    /// <summary>
    /// A sound set's bank identifier: set 0 the resident bank, 1 the rig's
    /// effect file, 2 the bundle's effects resource.
    /// </summary>
    private int SetIdentifier(GearController controller, int set)
    {
        byte[]? effect;
        switch (set)
        {
            case 0:
                effect = null;
                break;
            case 1:
                effect = Entry(Rigs[controller.Slot]?.TableEnd, 1);
                break;
            case 2:
                effect = controller.Bundle is GearBundle bundle && bundle.Drawing.Length > 1 ? bundle.Drawing[1] : null;
                break;
            case 3:
                throw new GearProgramException(
                    "Gear " + controller.Name + ": sound set 3 is 800c4924's, not yet traced.");
            default:
                throw new GearProgramException(
                    $"Gear {controller.Name}: sound set {set} (800ae220 knows 0..3; see SetWord).");
        }

        if (set == 0)
        {
            // Without a connected source, set 0 reads the halfword at 0x14 of directory 44, file
            // 1. It is read once and cached.
            return ResidentSet?.Invoke()
                ?? (_residentIdentifier ??= BinaryPrimitives.ReadUInt16LittleEndian(_disc.DirectoryFile(44, 1).AsSpan(0x14)));
        }

        // 22 bytes are the least length that holds the halfword at 0x14.
        if (effect is not { Length: >= 22 } || !effect.AsSpan().StartsWith("seds"u8))
        {
            throw new GearProgramException(
                $"Gear {controller.Name}: sound set {set} has no seds.");
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(effect.AsSpan(0x14));
    }

    /// <summary>
    /// The step word of a set: its identifier in the high half; 3 for a set
    /// outside 0..3.
    /// </summary>
    private int SetWord(GearController controller, int set)
    {
        if (set is < 0 or > 3)
        {
            // A set outside 0..3 yields 3 instead of an identifier. The sound then plays under
            // identifier 0 as sound number + 3.
            return 3;
        }

        int identifier = SetIdentifier(controller, set);
        return identifier << 16;
    }

    /// <summary>
    /// A sound call from a set word and a sound number.
    /// </summary>
    private void SoundWord(uint routine, int word, int sound, int value = 0, int ticks = 0)
    {
        // The sound number is added to the whole word, so a carry past 0xFFFF raises the
        // identifier. Word 0x00120000 with sound 5 gives identifier 0x12 and sound 5.
        int operand = word + sound;
        Sound(routine, operand >>> 16, operand & 0xFFFF, value, ticks);
    }

    /// <summary>An entry of a split container, or null for an absent one.</summary>
    private static byte[]? Entry(byte[]? container, int entry)
    {
        if (container is not { Length: >= 4 })
        {
            return null;
        }

        byte[][] parts = ResourceContainer.Split(container, 0, 255);
        // An index past the container, or an empty part, yields null.
        return entry >= parts.Length || parts[entry].Length == 0 ? null : parts[entry];
    }

    /// <summary>Sub F7h: fades a sound.</summary>
    public void FadeSound(GearController controller, int set, int sound, int ticks) =>
        SoundWord(0x8003A3B8, SetWord(controller, set), sound, 0, ticks);

    /// <summary>
    /// Whether a slot's action result passes a mask: the result picks a bit
    /// of the mask, which must be clear.
    /// </summary>
    private bool Passes(int slot, int mask)
    {
        int value = ActionResult(slot) & 0xFF;
        // The action result picks a bit of the mask. Results 0 and 1 test bit 0, 2 and 3 test bit
        // 3, 4 tests bit 2, and 5 tests bit 1. Any other result passes only when the mask's low
        // byte is zero. Mask 8 blocks results 2 and 3.
        int test = value switch { 0 or 1 => 1, 2 or 3 => 8, 4 => 4, 5 => 2, _ => -1 };
        return test < 0 ? (mask & 0xFF) == 0 : (mask & test) == 0;
    }

    /// <summary>Dispatches the scene's own timeline record types.</summary>
    public void TimelineEvent(GearController c, int type, byte[] data, int at)
    {
        switch (type)
        {
            case 1:
                TimelineEffect(c, data, at);
                break;
            case 2:
                TimelineRibbon(c, data, at);
                break;
            case 5:
                TimelineSound(c, data, at);
                break;
            case 8:
                Reactions(c, data, at);
                break;
            default:
                throw new GearProgramException(
                    $"Gear {c.Name}: timeline record type {type} at 0x{at:x} (800ae2a4 table 8007075c) is a drawing not modelled yet.");
        }
    }

    /// <summary>
    /// A timeline sound record (type 05): plays its cues, then the same cues
    /// with the controller's volume.
    /// </summary>
    private void TimelineSound(GearController c, byte[] data, int at)
    {
        int target = 0;
        while (target < 13 && (Targets & (1 << target)) == 0)
        {
            target++;
        }

        if (!Passes(target, data[at + 4]))
        {
            return;
        }

        // The high byte of the arena word picks the sound variant.
        int random = ArenaWord(0x35E) >> 8;
        if (data[at + 7] == 1 && random != 0)
        {
            // When byte 7 is 1, set 1 first plays sound number variant + 10.
            SoundWord(0x80039E60, SetWord(c, 1), random + 10);
        }

        int word = SetWord(c, data[at + 5]);
        int bias = 0;
        // Variant 3 with byte 7 equal to 2 shifts both cues by 8.
        if (random == 3 && data[at + 7] == 2)
        {
            bias = 8;
        }

        SoundWord(0x80039E60, word, data[at + 3] + bias);
        if (data[at + 6] != 0)
        {
            SoundWord(0x80039E60, word, data[at + 6] + bias);
        }

        int volume = c.U8(57);
        if (random == 3 && data[at + 7] != 2)
        {
            // This is volume * 60 / 107, rounded toward zero, done as a multiply-high. Volume 100
            // becomes 56.
            volume = (int)(((volume * 60L * 1284476201L) >> 32 >> 5) - ((volume * 60) >> 31));
        }

        volume = (short)volume;
        SoundWord(0x8003A2E4, word, data[at + 3] + bias, volume);
        if (data[at + 6] != 0)
        {
            SoundWord(0x8003A2E4, word, data[at + 6] + bias, volume);
        }
    }

    /// <summary>
    /// A timeline reaction record (type 08): runs, at each slot the controller
    /// flags, the animation the record names for that slot's action result.
    /// </summary>
    private void Reactions(GearController c, byte[] data, int at)
    {
        (int actingGear, int target) = (ActingGear, Target);
        int actor = (short)ActingGear;
        // The actor's bit is taken from the low 5 bits of its slot.
        int actorMask = 1 << (actor & 31);

        for (int index = 0; index < 13; index++)
        {
            // Field 0x10A holds one flag per slot 0..12.
            if ((c.U16(0x10A) >> index & 1) != 0)
            {
                GearController? reactor = Gear(index);
                // A reactor counts as live when bit 1 of its field 74 is set.
                bool live = reactor != null && (reactor.U16(74) & 2) != 0;
                // A nonzero byte 4 on a reactor that is not live takes the direct start below
                // rather than TargetAnimation.
                bool clone = data[at + 4] != 0 && !live;
                int value = ActionResult(index) & 0xFF;
                int id = value switch
                {
                    0 or 1 => live ? data[at + 6] : data[at + 5],
                    2 or 3 => data[at + 9],
                    4 => data[at + 8],
                    5 => data[at + 7],
                    _ => -1,
                };
                // A filtered result, or an id of 0 or less, runs nothing for this slot.
                if (!Passes(index, data[at + 3]) || id <= 0)
                {
                    id = -1;
                }

                if (reactor != null && id > 0)
                {
                    if (clone)
                    {
                        ActingGear = index;
                        Target = actorMask & 0xFFFF;
                        reactor.Set8(53, 0);
                        int first = 0;
                        while (first < 13 && (Target & (1 << first)) == 0)
                        {
                            first++;
                        }

                        // As in TargetAnimation, a reactor that is the mask's first target is not
                        // started.
                        if (index != first)
                        {
                            // The timeline's own controller is passed along with the start.
                            Vm.Start(reactor, id, Target, c);
                        }
                    }
                    else
                    {
                        TargetAnimation(index, actorMask, id);
                    }
                }
            }
        }

        (ActingGear, Target) = (actingGear, target);
    }
}
