/*
 * Stores a task slot as a 128-byte record. Fixed offsets hold State, Wait, Message, Init, Update,
 * Phase and Frames, and tasks use Word and Half at other offsets as free storage.
 * WorldMapLandmarkInstance builds one instance per package placement, computes its rotation
 * matrix, and can hide one chosen placement.
 */
namespace Bramezo;

public sealed class WorldMapTaskSlot
{
    /// <summary>
    /// Every accessor reads or writes a byte offset here, so views overlap: Word(32) covers both
    /// Phase and Frames. Word offsets must stay in 0 to 124, and Half offsets in 0 to 126.
    /// </summary>
    public readonly byte[] Record = new byte[128];

    public short State
    {
        get => Half(0);
        set => Half(0, value);
    }

    public short Wait
    {
        get => Half(2);
        set => Half(2, value);
    }

    public short Message
    {
        get => Half(4);
        set => Half(4, value);
    }

    public IWorldMapTask? Task;

    /// <summary>
    /// Init and Update are cast without overflow checks, so values above int.MaxValue round-trip
    /// through the signed word.
    /// </summary>
    public uint Init
    {
        get => (uint)Word(24);
        set => Word(24, unchecked((int)value));
    }

    public uint Update
    {
        get => (uint)Word(28);
        set => Word(28, unchecked((int)value));
    }

    public short Phase
    {
        get => Half(32);
        set => Half(32, value);
    }

    public short Frames
    {
        get => Half(34);
        set => Half(34, value);
    }

    public int Word(int offset) => BramezoBinary.S32(Record, offset);

    public void Word(int offset, int value) => BramezoBinary.Set32(Record, offset, value);

    public short Half(int offset) => BramezoBinary.S16(Record, offset);

    public void Half(int offset, int value) => BramezoBinary.Set16(Record, offset, value);
}

/// <summary>One placed, instanced landmark.</summary>
public sealed class WorldMapLandmarkInstance
{
    public Bramezo.Battling.BattlingMatrix Rotation;

    public int X;
    public int Y;
    public int Z;
    public int Hidden;
    public int Model;
    public int Flags;
    public short RotationX;
    public short RotationY;
    public short RotationZ;
    public bool Moved;
    public bool Turned;
    public int Parent = -1;

    public readonly WorldMapInstancePackets Packets = new();

    public static WorldMapLandmarkInstance[] Place(WorldMapPackage package)
    {
        WorldMapProgram program = package.Program;
        program.ExpectInstanceInit();
        WorldMapPlacement[] placements = package.Placements;
        var result = new WorldMapLandmarkInstance[placements.Length];
        for (int p = 0; p < placements.Length; p++)
        {
            WorldMapPlacement placement = placements[p];
            WorldMapLandmarkInstance instance;
            // Z is negated when copied from the placement, while X and Y are copied as they are.
            result[p] = instance = new WorldMapLandmarkInstance
            {
                Model = placement.Model,
                Flags = placement.Flags,
                X = placement.X,
                Y = placement.Y,
                Z = -placement.Z,
                RotationX = (short)placement.RotationX,
                RotationY = (short)placement.RotationY,
                RotationZ = (short)placement.RotationZ,
            };
            Bramezo.Battling.BattlingMath.RotMatrixYXZ(
                instance.RotationX,
                instance.RotationY,
                instance.RotationZ,
                ref instance.Rotation);
        }
        // HiddenPlacement hides a placement only when it is below the number of placements.
        if (program.HiddenPlacement < result.Length) result[program.HiddenPlacement].Hidden = 1;
        return result;
    }
}
