using System.Buffers.Binary;
using System.Security.Cryptography;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>
/// The world-map program as the disc holds it: the kernel module linked at <see cref="Base"/>, the
/// overlay base every mode of the engine loads at, together with the boot executable whose tables
/// it reads below that base. Code and data are read by their fixed addresses, as the converted
/// routines name them.
/// </summary>
public sealed class WorldMapProgram
{
    /// <summary>The address the program's first byte is linked at.</summary>
    public const uint Base = 0x8006FAF0;
    /// <summary>The executable's kernel module table: one word per module, each a file id in
    /// <see cref="ModuleDirectory"/>.</summary>
    public const uint ModuleTable = 0x8004EAA0;
    /// <summary>The kernel directory the module ids name files of.</summary>
    public const int ModuleDirectory = 1;
    /// <summary>The twenty map records: base disc entry, chunk columns, chunk rows and origin,
    /// four halfwords each; the next table begins at 0x8009B624.</summary>
    public const uint MapRecordTable = 0x8009B584;
    public const int MapRecordCount = 20;
    public const int MapRecordSize = 8;
    /// <summary>The mode table the cutscene loop reads (start, set-up and free routine per
    /// mode); modes 8 to 18 are the cutscenes, so it holds nineteen rows.</summary>
    public const uint ModeTable = 0x80024820;
    public const int ModeCount = 19;
    /// <summary>The terrain reader and the surface reader (<see cref="WorldMapPackage.GroundHeight"/>,
    /// <see cref="WorldMapPackage.SurfaceHeight"/>).</summary>
    public const uint GroundHeightRoutine = 0x80093978, SurfaceHeightRoutine = 0x80093A5C;
    /// <summary>The triangle selector words both height readers load.</summary>
    private static readonly uint[] Selectors = [0x8009B244, 0x8009B24C, 0x8009B254, 0x8009B25C];

    /// <summary>
    /// Words the program is told apart by: the terrain window start (80097c38) and the map draw
    /// clock (80071b44, 80097d30), as the window start and the surface clock check them.
    /// </summary>
    private static readonly (long Address, uint Word)[] Identity =
    [
        (0x80097C38L, 0x3C04007FU), (0x80097C3CL, 0x3484FFFFU),
        (0x80071B44L, 0x24420040U), (0x80097D30L, 0x24020400U),
    ];

    /// <summary>The unpacked program image, byte 0 at <see cref="Base"/>.</summary>
    public byte[] Image { get; }
    /// <summary>The boot executable the program runs beside.</summary>
    public byte[] Executable { get; }
    /// <summary>The kernel module the program was read from.</summary>
    public int Module { get; }
    /// <summary>Whether the executable is the Japanese pressing's.</summary>
    public bool IsJapanese { get; }

    /// <summary>Per map record: the disc entry the record's files count from (<c>b</c>), its
    /// chunk columns and rows, and its origin.</summary>
    public (int Base, int Columns, int Rows, int Origin)[] MapRecords { get; }

    /// <summary>Per mode: the start, set-up and free routines of the mode's loop.</summary>
    public (uint Start, uint Init, uint Free)[] Modes { get; }

    private readonly uint _executableLoad;
    private readonly BattlingArctangent _arctangent;
    private readonly HashSet<string> _verified = [];

    private WorldMapProgram(byte[] image, byte[] executable, int module)
    {
        Image = image;
        Executable = executable;
        Module = module;
        IsJapanese = BramezoExecutable.IsJapanese(executable);
        // The executable's data lies 0x800 file bytes behind the address its header gives at 24.
        _executableLoad = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(24));
        _arctangent = BattlingArctangent.FromExecutable(executable);
        MapRecords = new (int, int, int, int)[MapRecordCount];
        for (int record = 0; record < MapRecordCount; record++)
        {
            long at = MapRecordTable + record * MapRecordSize;
            // The base is an entry number, read unsigned; the columns and rows count 2048-unit
            // chunks.
            MapRecords[record] = ((ushort)Half(at), Half(at + 2), Half(at + 4), Half(at + 6));
        }
        Modes = new (uint, uint, uint)[ModeCount];
        for (int mode = 0; mode < ModeCount; mode++)
        {
            long at = ModeTable + mode * 12;
            Modes[mode] = ((uint)Word(at), (uint)Word(at + 4), (uint)Word(at + 8));
        }
    }

    /// <summary>Finds the world-map program among the kernel modules of a disc: the first module
    /// whose image holds the <see cref="Identity"/> words.</summary>
    public static WorldMapProgram Load(BramezoDisc disc)
    {
        byte[] executable = disc.Executable();
        if (executable.Length < 0x800)
            throw new InvalidDataException("The boot executable has no header.");
        // The module ids are file ids of directory 1, whose two header entries they count, so a
        // directory of n files takes ids 2 to n + 1. The table ends at the first word that names
        // none of them.
        int first = disc.Directories[ModuleDirectory];
        if (first < 0)
            throw new InvalidDataException($"The disc has no directory {ModuleDirectory}.");
        int end = disc.Entries.Count;
        foreach (short start in disc.Directories)
            if (start > first && start < end) end = start;
        for (int module = 0; ; module++)
        {
            int offset = BramezoExecutable.FileOffset(executable, ModuleTable + (uint)module * 4);
            if (offset < 0x800 || offset + 4 > executable.Length) break;
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(offset));
            if (id < 2 || first + id - 2 >= end) break;
            byte[] packed = disc.DirectoryFile(ModuleDirectory, (int)id - 2);
            // The unpacked length leads a packed module. One too short to reach the map records'
            // end cannot be the world map, and is not unpacked.
            if (packed.Length < 4 || BinaryPrimitives.ReadUInt32LittleEndian(packed) < MapRecordTable + MapRecordCount * MapRecordSize - Base)
                continue;
            byte[] image;
            try { image = BramezoDisc.Unpack(packed); }
            // A module that is not packed is none of the overlays, and so not the world map.
            catch (InvalidDataException) { continue; }
            if (Identify(image)) return new WorldMapProgram(image, executable, module);
        }
        throw new InvalidDataException(BramezoExecutable.IsJapanese(executable)
            ? "No kernel module holds the world-map program at the addresses the conversion was made from; the Japanese program's layout is not established."
            : "No kernel module of this disc holds the world-map program.");
    }

    private static bool Identify(byte[] image)
    {
        foreach (var (address, word) in Identity)
        {
            long at = address - Base;
            if (at + 4 > image.Length || BinaryPrimitives.ReadUInt32LittleEndian(image.AsSpan((int)at)) != word)
                return false;
        }
        return true;
    }

    /// <summary>Whether the whole range lies inside the program image.</summary>
    public bool InImage(uint address, int size) =>
        address >= Base && (long)address - Base + size <= Image.Length;

    /// <summary>The bytes at an address: the program image's where it holds the whole range, the
    /// executable's below the program.</summary>
    private ReadOnlySpan<byte> At(long address, int size)
    {
        if (address >= Base && address - Base + size <= Image.Length)
            return Image.AsSpan((int)(address - Base), size);
        if (address >= _executableLoad && address < Base)
        {
            // File offsets below 0x800 lie in the executable's header, not its image.
            int offset = BramezoExecutable.FileOffset(Executable, (uint)address);
            if (offset >= 0x800 && offset + size <= Executable.Length)
                return Executable.AsSpan(offset, size);
        }
        throw new InvalidDataException($"{address:x8} lies neither in the world-map program nor in the executable's image.");
    }

    /// <summary>The signed little-endian word at an address.</summary>
    public int Word(long address) => BinaryPrimitives.ReadInt32LittleEndian(At(address, 4));

    /// <summary>The signed little-endian halfword at an address.</summary>
    public short Half(long address) => BinaryPrimitives.ReadInt16LittleEndian(At(address, 2));

    /// <summary>The instruction word at an address of the program's own code.</summary>
    public uint Code(long address)
    {
        // Instructions are word aligned, and the program's code is its own, not the executable's.
        if ((address & 3) != 0 || address < Base || address - Base + 4 > Image.Length)
            throw new InvalidDataException($"{address:x8} is not an instruction of the world-map program.");
        return BinaryPrimitives.ReadUInt32LittleEndian(Image.AsSpan((int)(address - Base), 4));
    }

    /// <summary>The first 16 hex digits of the SHA-256 of the program bytes from
    /// <paramref name="address"/> up to, not including, <paramref name="end"/>.</summary>
    public string Digest(long address, long end)
    {
        if (address < Base || end < address || end - Base > Image.Length)
            throw new InvalidDataException($"{address:x8}..{end:x8} does not lie in the world-map program.");
        byte[] hash = SHA256.HashData(Image.AsSpan((int)(address - Base), (int)(end - address)));
        return Convert.ToHexStringLower(hash.AsSpan(0, 8));
    }

    /// <summary>Refuses a program whose code differs from the words a conversion was made from.</summary>
    public void Expect(string what, params (long Address, uint Word)[] words)
    {
        foreach (var (address, word) in words)
        {
            uint found = Code(address);
            if (found != word)
                throw new InvalidDataException($"Unverified {what}: {address:x8} holds {found:x8}, expected {word:x8}.");
        }
    }

    /// <summary>The terrain reader must read the four triangle selector words
    /// <see cref="WorldMapPackage"/> reads in its place.</summary>
    public void ExpectGroundHeight() => ExpectLoads("terrain reader", GroundHeightRoutine, Selectors);

    /// <summary>The surface reader picks its triangle with the same selector words.</summary>
    public void ExpectSurfaceHeight() => ExpectLoads("surface reader", SurfaceHeightRoutine, Selectors);

    /// <summary>The landmark placement, the emitters, the leader, the party members, the party
    /// trail and the cylinder test were converted from this program, and no words of their own are
    /// recorded: a program that is not told apart by the same <see cref="Identity"/> words is
    /// refused.</summary>
    public void ExpectInstanceInit() => ExpectIdentity("landmark placement");

    public void ExpectEffects() => ExpectIdentity("emitter routines");

    public void ExpectLeader() => ExpectIdentity("player task");

    public void ExpectPartyMembers() => ExpectIdentity("party member tasks");

    public void ExpectPartyChains() => ExpectIdentity("party trail");

    public void ExpectCylinders() => ExpectIdentity("cylinder test");

    private void ExpectIdentity(string what)
    {
        if (_verified.Contains(what)) return;
        Expect(what, Identity);
        _verified.Add(what);
    }

    /// <summary>The routine must load each of the words (an lw whose immediate is the word's low
    /// half) before its <c>jr ra</c>.</summary>
    private void ExpectLoads(string what, uint routine, uint[] words)
    {
        if (_verified.Contains(what)) return;
        var missing = new List<uint>(words);
        for (long address = routine; ; address += 4)
        {
            // A routine longer than 0x400 bytes is not the reader the conversion was made from.
            if (address - routine > 0x400)
                throw new InvalidDataException($"Unverified {what}: {routine:x8} has no jr ra within 0x400 bytes.");
            uint code = Code(address);
            if (code == 0x03E00008) break;
            if (code >> 26 == 0x23) missing.RemoveAll(word => (word & 0xFFFF) == (code & 0xFFFF));
        }
        if (missing.Count != 0)
            throw new InvalidDataException($"Unverified {what}: {routine:x8} does not read {missing[0]:x8}.");
        _verified.Add(what);
    }

    /// <summary>The disc entry of a record's file: the record's base plus the part (1 the
    /// metadata, 2 and 3 the picture groups, 4 and 5 the music, 9 the terrain).</summary>
    public int FileIndex(BramezoDisc disc, int configuration, int part)
    {
        if ((uint)configuration >= (uint)MapRecords.Length)
            throw new ArgumentOutOfRangeException(nameof(configuration), configuration, "The world-map program has twenty map records.");
        int index = MapRecords[configuration].Base + part;
        if ((uint)index >= (uint)disc.Entries.Count || BramezoDisc.IsEmpty(disc.Entries[index]))
            throw new InvalidDataException($"World-map record {configuration} names entry b+{part} = {index}, which the disc does not hold.");
        return index;
    }

    /// <summary>The unit matrix the program starts every rotation and view from.</summary>
    public BattlingMatrix BaseMatrixValue() => new() { M00 = 0x1000, M11 = 0x1000, M22 = 0x1000 };

    /// <summary>
    /// The angles of a rotation matrix (80097070): the yaw from the third row's x and z, the pitch
    /// from its y against their length, the roll from the middle column's top two entries. A
    /// third row with x and z both 0 has no yaw, and gives no angles.
    /// </summary>
    public bool AnglesOf(in BattlingMatrix matrix, out short pitch, out short yaw, out short roll)
    {
        pitch = yaw = roll = 0;
        if (matrix.M20 == 0 && matrix.M22 == 0) return false;
        yaw = (short)_arctangent.Atan2(matrix.M20, matrix.M22);
        pitch = (short)_arctangent.Atan2(-matrix.M21,
            BattlingMath.SquareRoot0(matrix.M20 * matrix.M20 + matrix.M22 * matrix.M22));
        roll = (short)_arctangent.Atan2(matrix.M01, matrix.M11);
        return true;
    }

    /// <summary>The map record a mode loads, the walking modes by the campaign's story progress.</summary>
    public int MapRecord(int mode, int variable) => throw Unlocated("mode-to-record table");

    /// <summary>The configurations story progress chooses among.</summary>
    public int[] Configurations => throw Unlocated("progress configurations");

    /// <summary>The story progress at which each progress configuration ends.</summary>
    public int[] ProgressThresholds => throw Unlocated("progress thresholds");

    public WorldMapControlRules Controls => throw Unlocated("control rules");

    public WorldMapYggdrasilRules Yggdrasil => throw Unlocated("Yggdrasil rules");

    public WorldMapMinimapRules Minimap => throw Unlocated("minimap panel");

    /// <summary>The projection distance the map draws with.</summary>
    public int Projection => throw Unlocated("projection distance");

    /// <summary>Eight walking modes by eight terrain types.</summary>
    public bool[,] Passability => throw Unlocated("passability table");

    /// <summary>The sixteen split groups' origins, normals and slide normals.</summary>
    public (int X, int Z)[] SplitOrigins => throw Unlocated("split origins");

    public (int X, int Z)[] SplitNormals => throw Unlocated("split normals");

    public (int X, int Z)[] SlideNormals => throw Unlocated("slide normals");

    /// <summary>The region each region draws against on the remapped terrain type.</summary>
    public byte[] RegionRemap => throw Unlocated("region remap");

    public int RemappedTerrain => throw Unlocated("remapped terrain type");

    /// <summary>The three story progress stages of the encounter rows.</summary>
    public int[] EncounterStages => throw Unlocated("encounter stages");

    /// <summary>Encounters armed per encounter period.</summary>
    public int EncounterCount => throw Unlocated("encounter count");

    /// <summary>Steps in an encounter period on foot and aboard.</summary>
    public int FootPeriod => throw Unlocated("foot encounter period");

    public int AboardPeriod => throw Unlocated("aboard encounter period");

    public int FadeFrames => throw Unlocated("fade length");

    /// <summary>The placement the instance init hides.</summary>
    public int HiddenPlacement => throw Unlocated("hidden placement");

    /// <summary>The placement flag that turns on landmark collision.</summary>
    public int LandmarkCollisionFlag => throw Unlocated("landmark collision flag");

    /// <summary>
    /// A value no converted routine gives the address of. It is refused rather than read from a
    /// guessed place, so no map runs on values the disc does not hold there.
    /// </summary>
    private static NotSupportedException Unlocated(string what) =>
        new($"The world-map program's {what} is not located: no converted routine names the address it is read from.");
}
