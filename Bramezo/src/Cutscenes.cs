/*
 * Runs a world-map cutscene as a frame loop over 64 task slots. Start checks the mode and package,
 * builds the state, runs the routines' set-up and turns the loop on. Each Advance then steps every
 * occupied slot through its init, update or wait state, while tasks add slots with Register and
 * signal each other with Message. Action routines go through Call, which logs them in Calls before
 * handing them to the emitters. Once Enabled is cleared, Ended turns true and Leave frees the
 * cutscene and returns its exit. The camera helpers build View either from eye, target and up
 * vectors or from three angles.
 */
using System;
using System.Collections.Generic;
using Bramezo.Battling;

namespace Bramezo;

/// <summary>One action sent through 8002A560 (<c>arg[0]</c>, <c>arg[1..]</c>).</summary>
public sealed record WorldMapCutsceneCall(uint Routine, params int[] Arguments);

/// <summary>
/// The cutscene left through 8002F844 (<c>cause=0x2000</c>, one to four words).
/// </summary>
public readonly record struct WorldMapCutsceneExit(
    int Field, int Heading, int Entry, bool Keep);

/// <summary>
/// The map cutscene's state block at 0x80042060: 64 task slots and the view
/// it works with.
/// </summary>
public sealed class WorldMapCutscene
{
    public const int Slots = 64;

    public WorldMapProgram Program { get; }

    /// <summary>The mode whose table this loop reads.</summary>
    public int Mode { get; }

    /// <summary>The table at 0x80024820[mode].</summary>
    public (uint Start, uint Init, uint Free) Routines { get; }

    public WorldMapPackage Package { get; }

    public const uint MinimapBuild = 0x80073E30u;
    public bool CloudsRequested { get; internal set; }
    public bool MinimapBuilt { get; internal set; }

    /// <summary>The cloud streams, <see cref="WorldMapClouds.Start"/>-built once
    /// they are requested — <c>null</c> until then.</summary>
    public WorldMapClouds? Clouds { get; private set; }

    /// <summary>
    /// Does nothing until CloudsRequested is set, so Clouds stays null in cutscenes that never ask
    /// for clouds.
    /// </summary>
    public void StartClouds(Func<int> random)
    {
        if (CloudsRequested) Clouds = WorldMapClouds.Start(Program, random);
    }

    public WorldMapTrees Trees { get; private set; }

    public bool SkyDrawn { get; internal set; }

    private WorldMapCutscene(WorldMapProgram program, int mode, WorldMapPackage package)
    {
        Program = program;
        Mode = mode;
        Routines = program.Modes[mode];
        Package = package;
        // The package must belong to this same program and carry the mode's first map record;
        // otherwise the constructor throws before any slot or tree state is built.
        if (!ReferenceEquals(package.Program, program)
            || package.Configuration != program.MapRecord(mode, 0))
        {
            throw new ArgumentException(
                $"Cutscene mode {mode} loads map record {program.MapRecord(mode, 0)}, "
                + $"not {package.Configuration}.", nameof(package));
        }
        // Every slot gets an object here, so Register and Advance never meet a null entry; a slot
        // counts as free while its Update is zero.
        for (int i = 0; i < Slots; i++) Tasks[i] = new WorldMapTaskSlot();
        var record = program.MapRecords[program.MapRecord(mode, 0)];
        ExitCode = record.Origin;
        Trees = new WorldMapTrees(package);
        ChunksX = record.Columns;
        ChunksZ = record.Rows;
    }

    public static WorldMapCutscene Start(WorldMapProgram program, int mode,
                                         WorldMapPackage package,
                                         int arrival = 0)
    {
        // Only the low 15 bits select the mode, so a value with the top bit set, such as 0x8009,
        // runs as mode 9.
        mode &= 32767;
        if (mode < 8 || mode >= program.Modes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode,
                "The cutscene modes are 8..18 (0x8009a058).");
        }
        // The object initializer sets Arrival after the constructor but before SetUp, so the
        // set-up routines already see it.
        var result = new WorldMapCutscene(program, mode, package)
        {
            Arrival = arrival,
        };
        WorldMapCutsceneRoutines.SetUp(result);
        result.Enabled = 1;
        return result;
    }

    /// <summary>
    /// Takes the first slot whose Update is zero, clears its state, wait, message, phase and frame
    /// count, and returns. When all 64 slots are taken, the request is dropped silently.
    /// </summary>
    public void Register(uint init, uint update)
    {
        foreach (var slot in Tasks)
        {
            if (slot.Update != 0) continue;
            slot.State = 0;
            slot.Wait = 0;
            slot.Message = 0;
            slot.Init = init;
            slot.Update = update;
            slot.Phase = 0;
            slot.Frames = 0;
            slot.Task = WorldMapCutsceneRoutines.Task(init, update);
            return;
        }
    }

    public int Frame { get; private set; }

    /// <summary>
    /// Throws once Enabled is zero. Slots run in index order, so a task registered into a higher
    /// free slot during this pass runs in the same frame, while one placed in a lower slot first
    /// runs on the next frame.
    /// </summary>
    public void Advance(int held, int pressed)
    {
        if (Enabled == 0) throw new InvalidOperationException(
            "The cutscene's loop has ended (8009d554 = 0).");
        Held = held & 0xFFFF;
        Pressed = pressed & 0xFFFF;
        // The call log holds only the current frame's actions.
        Calls.Clear();
        // DrawBuffer starts at 1, so the first frame uses 0, then 1, and so on.
        DrawBuffer ^= 1;
        for (int i = 0; i < Slots; i++)
        {
            var slot = Tasks[i];
            if (slot.Update == 0) continue;
            switch (slot.State)
            {
                case 0:
                    // Init and Update return the slot's next state. A state other than 0, 1 or 2
                    // leaves the slot idle without freeing it.
                    slot.State = slot.Task.Init(this, slot);
                    break;
                case 1:
                    slot.State = slot.Task.Update(this, slot);
                    break;
                case 2:
                    // A wait of 3 runs for three frames: it drops to 2, then 1, then 0, and the
                    // slot goes back to updating on that third frame.
                    if (--slot.Wait <= 0) slot.State = (short)WorldMapTaskState.Update;
                    break;
            }
        }
        Frame++;
    }

    public bool Ended => Enabled == 0;

    /// <summary>
    /// Only valid after the loop has ended; the exit comes from the routines' Free step.
    /// </summary>
    public WorldMapCutsceneExit Leave()
    {
        if (!Ended) throw new InvalidOperationException(
            "The cutscene's loop is still running.");
        return WorldMapCutsceneRoutines.Free(this);
    }

    /// <summary>
    /// True as soon as set-up logged that routine, with any arguments.
    /// </summary>
    public bool SoundSetRegistered
        => SetUpCalls.Exists(call => call.Routine == 0x80038428u);

    public WorldMapLandmarkInstance[] Instances { get; private set; } = Array.Empty<WorldMapLandmarkInstance>();

    public int Arrival { get; init; }

    public int MusicVolume { get; internal set; }

    /// <summary>The cutscene logs every action routine it calls, in order,
    /// with its arguments.</summary>
    public readonly List<WorldMapCutsceneCall> Calls = new();

    public readonly List<WorldMapCutsceneCall> SetUpCalls = new();

    public int SoundSetFile { get; internal set; } = -1;
    public int MusicBankFile { get; internal set; } = -1;
    public int MusicFile { get; internal set; } = -1;

    /// <summary>The buffer toggles per frame (DrawBuffer ∈{1,0}),
    /// starting at 1.</summary>
    public int DrawBuffer { get; private set; } = 1;

    public readonly List<WorldMapParticlePacket> Packets = new();

    public int FadeLevel { get; internal set; }

    public short Pitch, Yaw, Roll;

    public BattlingMatrix View;

    public readonly short[] Camera = new short[8];
    public readonly int[] Up = new int[3];
    public readonly int[] Focus = new int[4];
    public readonly int[] Target = new int[4];
    public readonly int[] Position = new int[3];
    public readonly int[] Window = new int[3];

    public int ChunksX, ChunksZ;
    public bool TerrainDrawn;
    public int TerrainClock;
    public int Distance, FadeStep, FadeBlend, Fading;
    public int Hook, Clock, Enabled, ExitCode, CentreY;
    public int DrawForm, Leaving, WavePhase;

    internal bool MusicOpened, MusicFilesLoaded;

    internal (short X, short Z, short Y) ScriptPlace;

    /// <summary>The pad's held/new word this frame.</summary>
    public int Held, Pressed;

    public readonly List<WorldMapQuad> CloudQuads = new();

    public readonly List<WorldMapQuad> TreeQuads = new();

    public void PlaceInstances()
    {
        Instances = WorldMapLandmarkInstance.Place(Package);
    }

    /// <summary>
    /// Reads x from the slot word at offset and z from offset + 8, wraps the pair across the map
    /// through the package, and writes both back.
    /// </summary>
    public void Wrap(WorldMapTaskSlot slot, int offset)
    {
        int x = slot.Word(offset), z = slot.Word(offset + 8);
        WorldMapMover.Wrap(ref x, ref z, Package);
        slot.Word(offset, x);
        slot.Word(offset + 8, z);
    }

    /// <summary>
    /// Exchanges the two halves of Camera, elements 0–3 with 4–7, which swaps eye and target as
    /// Look and LookAt use them.
    /// </summary>
    public void SwapEye()
    {
        for (int i = 0; i < 4; i++)
        {
            (Camera[i], Camera[i + 4]) = (Camera[i + 4], Camera[i]);
        }
    }

    public void Look()
    {
        Look(Camera, Up, Target[1], Distance, Pitch, Yaw, Roll);
    }

    /// <summary>
    /// Puts the target on the vertical axis at targetY &gt;&gt; 12; for example, 0x5000 gives 5.
    /// The vector (0, 0, -(distance &gt;&gt; 12)) is rotated by pitch and yaw only, and the result
    /// placed around that target gives the eye. The up vector uses yaw and roll instead, rotating a
    /// straight-up vector of length 4096.
    /// </summary>
    public static void Look(short[] camera, int[] up, int targetY, int distance,
                     short pitch, short yaw, short roll)
    {
        camera[4] = 0;
        camera[6] = 0;
        camera[5] = (short)(targetY >> 12);
        BattlingMatrix rot = new();
        BattlingMath.RotMatrixYXZ(pitch, yaw, 0, ref rot);
        BattlingVector at = new BattlingVector { X = 0, Y = 0, Z = -(distance >> 12) };
        BattlingVector eye;
        BattlingMath.Apply(rot, at, out eye);
        camera[0] = (short)eye.X;
        camera[1] = (short)(camera[5] + eye.Y);
        camera[2] = (short)eye.Z;
        BattlingMatrix up_rot = new();
        BattlingMath.RotMatrixYXZ(0, yaw, roll, ref up_rot);
        BattlingVector above = BattlingMath.ApplyShort(up_rot, 0, -4096, 0, false);
        up[0] = above.X;
        up[1] = above.Y;
        up[2] = above.Z;
    }

    /// <summary>
    /// Refuses and returns false while the slot still holds an unread non-zero message. Otherwise
    /// it stores the message and switches the slot to updating, which also cuts any wait short.
    /// </summary>
    public bool Message(int slot, int message)
    {
        var s = Tasks[slot];
        if (s.Message != 0) return false;
        s.State = (short)WorldMapTaskState.Update;
        s.Message = (short)message;
        return true;
    }

    internal void Call(uint routine, params int[] arguments)
    {
        Calls.Add(new WorldMapCutsceneCall(routine, arguments));
        WorldMapCutsceneRoutines.Emitters(this, routine, arguments);
    }

    public WorldMapEffects Effects { get; internal set; }

    public BattlingMatrix BaseMatrix()
    {
        return Program.BaseMatrixValue();
    }

    /// <summary>
    /// Forward is target minus eye. Side is the normalised cross product of forward and Up, and the
    /// second row is forward crossed with side, so side must exist first. The rows are side, second
    /// row and forward, and the translation is the rotated negated eye.
    /// </summary>
    public void LookAt()
    {
        var forward = new BattlingVector(
            Camera[4] - Camera[0], Camera[5] - Camera[1], Camera[6] - Camera[2]);
        BattlingMath.Normalize(forward.X, forward.Y, forward.Z,
            out BattlingDirection dir);
        var direction = new BattlingVector(dir.X, dir.Y, dir.Z);
        BattlingVector t;
        BattlingMath.Normalize(
            (t = BattlingMath.OuterProduct12(direction,
                new BattlingVector(Up[0], Up[1], Up[2]))).X,
            t.Y, t.Z, out BattlingDirection side);
        BattlingMath.Normalize(
            (t = BattlingMath.OuterProduct12(direction,
                new BattlingVector(side.X, side.Y, side.Z))).X,
            t.Y, t.Z, out BattlingDirection from);
        View.M00 = side.X;
        View.M01 = side.Y;
        View.M02 = side.Z;
        View.M10 = from.X;
        View.M11 = from.Y;
        View.M12 = from.Z;
        View.M20 = dir.X;
        View.M21 = dir.Y;
        View.M22 = dir.Z;
        t = BattlingMath.ApplyShort(View, -Camera[0], -Camera[1], -Camera[2], false);
        View.Tx = t.X;
        View.Ty = t.Y;
        View.Tz = t.Z;
    }

    /// <summary>
    /// Also keeps the negated eye in ScriptPlace.
    /// </summary>
    public void ViewFromAngles()
    {
        View = ViewFromAngles(Program, Camera, Pitch, Yaw, Roll);
        ScriptPlace = ((short)-Camera[0], (short)-Camera[1], (short)-Camera[2]);
    }

    /// <summary>
    /// Each axis matrix starts from the program's base matrix and is rotated by the negated angle.
    /// They are combined as Z × (X × Y), and the translation is that product applied to the negated
    /// eye in camera[0..2].
    /// </summary>
    public static BattlingMatrix ViewFromAngles(WorldMapProgram program, short[] camera,
                                 short pitch, short yaw, short roll)
    {
        BattlingMatrix rx = program.BaseMatrixValue();
        BattlingMatrix ry = program.BaseMatrixValue();
        BattlingMatrix rz = program.BaseMatrixValue();
        BattlingMath.RotMatrixX(-pitch, ref rx);
        BattlingMath.RotMatrixY(-yaw, ref ry);
        BattlingMath.RotMatrixZ(-roll, ref rz);
        BattlingMatrix rxy = new(), composed = new();
        BattlingMath.MulMatrix0(rx, ry, ref rxy);
        BattlingMath.MulMatrix0(rz, rxy, ref composed);
        BattlingVector t = BattlingMath.ApplyShort(composed,
            (short)-camera[0], (short)-camera[1], (short)-camera[2], false);
        composed.Tx = t.X;
        composed.Ty = t.Y;
        composed.Tz = t.Z;
        return composed;
    }

    public readonly WorldMapTaskSlot[] Tasks = new WorldMapTaskSlot[Slots];

    /// <summary>
    /// Throws unless a generator has been assigned to Random.
    /// </summary>
    public int NextRandom() => Random?.Invoke()
        ?? throw new InvalidOperationException(
            $"Cutscene mode {Mode} draws the kernel random (8003fa38) without the campaign's generator.");

    public Func<int>? Random { get; set; }

    /// <summary>
    /// Keeps the previous Pitch, Yaw and Roll when the program cannot recover angles from View.
    /// </summary>
    public void Angles()
    {
        if (AnglesOf(in View, out short pitch, out short yaw, out short roll))
        {
            Pitch = pitch;
            Yaw = yaw;
            Roll = roll;
        }
    }

    public bool AnglesOf(in BattlingMatrix matrix, out short pitch, out short yaw,
                                 out short roll)
    {
        return Program.AnglesOf(in matrix, out pitch, out yaw, out roll);
    }
}
