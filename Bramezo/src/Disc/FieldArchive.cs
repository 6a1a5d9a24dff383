using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Bramezo.Disc;

/// <summary>The individual archive a field pulls in on demand. On disc it is directory 4 file 182 + 2*fieldId.</summary>
/// <remarks>
/// Layout: a header with nine section sizes, nine absolute offsets and seven blocks of field
/// motion camera, followed by the field-object count and the object table. Each section starts
/// at the offset the header gives it.
/// </remarks>
public sealed class FieldArchive
{
    public enum Section
    {
        Images,
        Walkmesh,
        Models,
        SpriteBanks,
        SpritePages,
        Script,
        Encounters,
        Dialogue,
        Triggers,
    }

    public const int SectionCount = 9;

    /// <summary>Byte offset of the nine section sizes.</summary>
    public const int SizeTable = 268;

    /// <summary>Byte offset of the nine absolute section offsets.</summary>
    public const int OffsetTable = 304;

    /// <summary>Byte offset of the field-motion-camera blocks (56 bytes).</summary>
    public const int ViewSetup = 340;

    /// <summary>Byte offset of the field-object count (a u16, after the 56 bytes of camera blocks).</summary>
    public const int ObjectCount = 396;

    /// <summary>Byte offset of the object table.</summary>
    public const int ObjectTable = 400;

    /// <summary>Bytes per object-table row.</summary>
    public const int ObjectSize = 16;

    /// <summary>The directory 4 entry of field slot 0: field slot k is entry 182 + 2k.</summary>
    public const int FirstFieldEntry = 182;

    private readonly byte[] _archive;
    private readonly byte[][] _sections = new byte[SectionCount][];

    public FieldArchive(byte[] archive, byte[]? textureStream = null)
    {
        if (archive.Length < ObjectTable)
            throw new InvalidDataException($"Field archive is {archive.Length} bytes; the header needs 0x{ObjectTable:x}.");
        _archive = archive;
        TextureStream = textureStream ?? [];
        for (int i = 0; i < SectionCount; i++)
        {
            uint o = PackedOffset(i);
            // Offsets are checked once here, so Get can slice from them and the cast to int cannot
            // go negative. An offset below the object table would point into the header.
            if (o < ObjectTable || o >= archive.Length)
                throw new InvalidDataException($"Field archive section {(Section)i} starts at 0x{o:x}, outside the {archive.Length}-byte archive.");
        }
        int objects = BinaryPrimitives.ReadUInt16LittleEndian(archive.AsSpan(ObjectCount));
        // At most 65535 rows of 16 bytes plus 400, so the sum cannot overflow.
        if (ObjectTable + objects * ObjectSize > archive.Length)
            throw new InvalidDataException($"Field object table ({objects} rows) runs past the archive.");
    }

    // ---- Locating fields on a disc set --------------------------------------------------------

    /// <summary>Loads a field's archive from the disc that carries it.</summary>
    public static FieldArchive Load(BramezoDisc disc, int index)
    {
        byte[] file = disc.Field(index);
        switch (Classify(file))
        {
            case SlotKind.Placeholder:
                throw new InvalidDataException($"Field {index} is not on disc {disc.DiscNumber}: its slot holds the CDMAKE placeholder (the field is on the other disc).");
            case SlotKind.Empty:
                throw new InvalidDataException($"Field {index} has an empty slot on disc {disc.DiscNumber}.");
            case SlotKind.Other:
                throw new InvalidDataException($"Directory 4 file {2 * index + FirstFieldEntry + 2} on disc {disc.DiscNumber} is not a field archive.");
        }
        // The companion file is the directory 4 entry just after the field's slot: field 3 pairs
        // with entry 4 + 182 + 1 + 6 past the directory start, so slot and companion alternate.
        return new FieldArchive(file, disc.File(disc.Directories[4] + FirstFieldEntry + 1 + index * 2));
    }

    /// <summary>How a disc's directory 4 slot can answer "is this field here?"</summary>
    public enum SlotKind { Archive, Placeholder, Empty, Other }

    public static SlotKind Classify(byte[] data)
    {
        // Zero bytes count as Empty before any other test, so they are never reported as Other.
        if (data.Length == 0)
            return SlotKind.Empty;
        // The placeholder is a short text file, so only data under 64 bytes is decoded as ASCII
        // and searched.
        if (data.Length < 64 && Encoding.ASCII.GetString(data).Contains("CDMAKE Dummy", StringComparison.Ordinal))
            return SlotKind.Placeholder;
        return IsArchive(data) ? SlotKind.Archive : SlotKind.Other;
    }

    /// <summary>Finds a field on whichever disc holds it.</summary>
    public static FieldArchive Find(IEnumerable<BramezoDisc> discs, int index)
    {
        // Slots are classified first, so a disc holding the placeholder is skipped, and the first
        // disc with a real archive wins.
        foreach (BramezoDisc disc in discs)
            if (Classify(disc.Field(index)) == SlotKind.Archive)
                return Load(disc, index);
        throw new InvalidDataException($"No disc holds field {index}.");
    }

    /// <summary>How many field archives a disc directory describes.</summary>
    /// <remarks>
    /// Directory 4 is nine.txt's room list: directory file 182 + 2k is field slot k. The slot is a field
    /// archive on the disc that carries the field and the CDMAKE placeholder on the other one.
    /// </remarks>
    public static int FieldCount(BramezoDisc disc)
    {
        int next = disc.Entries.Count;
        int start = disc.Directories[4];
        foreach (short header in disc.Directories)
            if (header > start && header < next)
                next = header;
        // The next directory start above directory 4 bounds its entries, and each field takes two
        // of them. With start 1000 and next 1400, that is (1400 - 1000 - 182) / 2 = 109 fields.
        // Max keeps a directory with fewer than 182 entries at zero.
        return Math.Max(0, (next - start - FirstFieldEntry) / 2);
    }

    /// <summary>Whether the bytes are a field archive: nine section offsets, all inside them.</summary>
    public static bool IsArchive(byte[] data)
    {
        // Data shorter than the header cannot hold the offset table, so reading it would run out
        // of range.
        if (data.Length < ObjectTable)
            return false;
        for (int i = 0; i < SectionCount; i++)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(OffsetTable + i * 4));
            if (offset < ObjectTable || offset >= data.Length)
                return false;
        }
        return true;
    }

    /// <summary>The whole archive.</summary>
    public ReadOnlySpan<byte> Raw => _archive;
    /// <summary>The header bytes before the size table.</summary>
    public ReadOnlySpan<byte> Header => _archive.AsSpan(0, SizeTable);
    /// <summary>The seven field-motion-camera blocks.</summary>
    public ReadOnlySpan<byte> View => _archive.AsSpan(ViewSetup, 7 * 8);

    /// <summary>The companion directory file's bytes (empty when none was given).</summary>
    public byte[] TextureStream { get; }

    /// <summary>The absolute offset the header gives section <paramref name="section"/>.</summary>
    public uint PackedOffset(int section) => BinaryPrimitives.ReadUInt32LittleEndian(_archive.AsSpan(OffsetTable + section * 4));

    /// <summary>The whole-allocation size the header gives section <paramref name="section"/>.</summary>
    public uint AllocationSize(int section) => BinaryPrimitives.ReadUInt32LittleEndian(_archive.AsSpan(SizeTable + section * 4));

    /// <summary>One section's unpacked table, located by the header.</summary>
    public byte[] Get(Section section)
    {
        int index = (int)section;
        // The unsigned comparison rejects negative and undefined enum values with one test.
        if ((uint)index >= SectionCount) throw new ArgumentOutOfRangeException(nameof(section));
        // Each section is unpacked at most once and the same array is returned after that, so
        // changing it changes what later callers see. The slice runs to the end of the archive;
        // the header's size is not used to bound it.
        return _sections[index] ??= BramezoDisc.Unpack(_archive.AsSpan((int)PackedOffset(index)));
    }

    public byte[] Images => Get(Section.Images);
    public byte[] Walkmesh => Get(Section.Walkmesh);
    public byte[] Models => Get(Section.Models);
    public byte[] SpriteBanks => Get(Section.SpriteBanks);
    public byte[] SpritePages => Get(Section.SpritePages);
    public byte[] Script => Get(Section.Script);
    public byte[] Encounters => Get(Section.Encounters);
    public byte[] Dialogue => Get(Section.Dialogue);
    public byte[] Triggers => Get(Section.Triggers);

    /// <summary>The number of field objects in the object table.</summary>
    public int ObjectsCount => BinaryPrimitives.ReadUInt16LittleEndian(_archive.AsSpan(ObjectCount));

    /// <summary>One field object: its flags, rotation, position and model.</summary>
    public readonly record struct FieldObject(
        int Index, ushort Flags, short RotationX, short RotationY, short RotationZ, short X, short Y, short Z, ushort Model)
    {
        /// <summary>Flag 0x40 marks a sprite rather than a model.</summary>
        public bool Sprite => (Flags & 0x40) != 0;
    }

    public FieldObject Object(int index)
    {
        // Casting to uint makes a negative index fail the same bound.
        if ((uint)index >= (uint)ObjectsCount) throw new ArgumentOutOfRangeException(nameof(index));
        int row = ObjectTable + index * ObjectSize;
        short S(int at) => BinaryPrimitives.ReadInt16LittleEndian(_archive.AsSpan(row + at));
        // Flags and model are read signed and cast back, which keeps the same 16 bits.
        return new FieldObject(index, (ushort)S(0), S(2), S(4), S(6), S(8), S(10), S(12), (ushort)S(14));
    }

    public IEnumerable<FieldObject> Objects()
    {
        for (int index = 0; index < ObjectsCount; index++) yield return Object(index);
    }

    /// <summary>The members of a section's container, each as its own view.</summary>
    public static IReadOnlyList<ReadOnlyMemory<byte>> Members(byte[] table)
    {
        byte[][] split = ResourceContainer.Split(table, 0, 0x1FFFFFFF, false);
        ReadOnlyMemory<byte>[] members = new ReadOnlyMemory<byte>[split.Length];
        // Each member wraps its split array without copying it.
        for (int i = 0; i < split.Length; i++) members[i] = split[i];
        return members;
    }
}

/// <summary>
/// The field's light as the engine sets it up: the lightvec matrix, the color matrix, and the ambient
/// color, built from the field view's lights.
/// </summary>
public sealed class FieldLighting
{
    /// <summary>The normalized, negated light directions, one per row (lights 0, 1, 0).</summary>
    public int[,] Llm { get; } = new int[3, 3];
    /// <summary>The light colors, one column per light, each component shifted left by three.</summary>
    public int[,] Lcm { get; } = new int[3, 3];
    /// <summary>The ambient color, each component shifted left by four.</summary>
    public int[] Bk { get; } = new int[3];

    public FieldLighting(FieldViewSetup view)
    {
        // Rows 0 and 2 both take light 0. The row order sets Llm's rows and Lcm's columns.
        int[] lights = [0, 1, 0];
        for (int row = 0; row < 3; row++)
        {
            FieldLight light = view.Lights[lights[row]];
            (int x, int y, int z) = Normalize(-light.X, -light.Y, -light.Z);
            Llm[row, 0] = x; Llm[row, 1] = y; Llm[row, 2] = z;
            // A component of 255 becomes 2040.
            Lcm[0, row] = light.Red << 3;
            Lcm[1, row] = light.Green << 3;
            Lcm[2, row] = light.Blue << 3;
        }
        // An ambient component of 255 becomes 4080.
        Bk[0] = view.AmbientRed << 4;
        Bk[1] = view.AmbientGreen << 4;
        Bk[2] = view.AmbientBlue << 4;
    }

    /// <summary>
    /// The GTE's normal colour for one vertex normal: NCS for a textured polygon (no colour, 128
    /// a unit) and NCCS with the flat polygon's colour. The normal goes through Llm, clamped to
    /// 0..0x7fff; the light is the ambient plus Lcm times that, clamped the same way; NCS keeps
    /// the light over 16 and NCCS the colour times the light over 4096, each held to 0..255.
    /// </summary>
    public (int R, int G, int B) Light(int nx, int ny, int nz, (int R, int G, int B)? colour)
    {
        Span<long> ir = stackalloc long[3];
        for (int row = 0; row < 3; row++)
            ir[row] = Math.Clamp((Llm[row, 0] * (long)nx + Llm[row, 1] * (long)ny + Llm[row, 2] * (long)nz) >> 12, 0, 0x7fff);
        Span<int> lit = stackalloc int[3];
        for (int c = 0; c < 3; c++)
            lit[c] = (int)Math.Clamp((Bk[c] * 4096L + Lcm[c, 0] * ir[0] + Lcm[c, 1] * ir[1] + Lcm[c, 2] * ir[2]) >> 12, 0, 0x7fff);
        if (colour is not { } flat)
            return (Math.Min(lit[0] >> 4, 255), Math.Min(lit[1] >> 4, 255), Math.Min(lit[2] >> 4, 255));
        return (Math.Min(flat.R * lit[0] >> 12, 255), Math.Min(flat.G * lit[1] >> 12, 255), Math.Min(flat.B * lit[2] >> 12, 255));
    }

    private static (int X, int Y, int Z) Normalize(int x, int y, int z)
    {
        Bramezo.Battling.BattlingDirection d;
        Bramezo.Battling.BattlingMath.Normalize(x, y, z, out d);
        // The normalized components are truncated to int.
        return ((int)d.X, (int)d.Y, (int)d.Z);
    }
}
