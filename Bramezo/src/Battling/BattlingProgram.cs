using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

using Bramezo.Disc;

namespace Bramezo.Battling;

/// <summary>The standalone fighting-mode program as it lies inside its disc.</summary>
public sealed class BattlingProgram
{
    /// <summary>The physical address at which the executable contains its first byte.</summary>
    public const uint Base = 0x8006FAF0;
    /// <summary>The single instruction through which the unpacked image is invoked.</summary>
    public const uint Entry = 0x80088E90;
    /// <summary>The kernel module table entry for the fighting-mode image.</summary>
    public const uint ModuleTable = 0x8004EAA0;
    /// <summary>The kernel module number of the fighting-mode image.</summary>
    public const int Module = 4;
    /// <summary>The kernel directory whose one file is the fighting-mode image.</summary>
    public const int ModuleDirectory = 1;
    /// <summary>The data directory read by the fighting mode.</summary>
    public const int DataDirectory = 0x30;
    /// <summary>The Gear-file directory read by the fighting mode.</summary>
    public const int GearDirectory = 0x31;
    /// <summary>The data file holding the rule records.</summary>
    public const int RulesFile = 3;
    /// <summary>The data file holding terrain.</summary>
    public const int TerrainFile = 4;
    /// <summary>The data file holding the common battle textures.</summary>
    public const int TexturesFile = 5;
    /// <summary>The data file holding the per-character portraits.</summary>
    public const int PortraitsFile = 6;
    /// <summary>The number of Gears recorded by the executable and the Gear-file directory.</summary>
    public const int GearCount = 49;
    /// <summary>The size of one rule record.</summary>
    public const int RuleRecordSize = 0x20;
    private const uint EntryWord = 0x27BDFFC0u;

    /// <summary>The disc holding the program.</summary>
    public readonly BramezoDisc Disc;
    /// <summary>The unpacked program image at <see cref="Base"/>.</summary>
    public readonly byte[] Image;
    /// <summary>The boot executable holding the program's tables.</summary>
    public readonly byte[] Executable;
    /// <summary>Whether the disc is Japanese.</summary>
    private readonly bool _japanese;
    private readonly int _dataDelta;

    /// <summary>The number of animation types selected by one intention byte.</summary>
    public const int AnimationTypeCount = 33;
    /// <summary>The number of projectile types selected by one rule byte.</summary>
    public const int ProjectileTypeCount = 7;
    /// <summary>The number of battle colour records.</summary>
    public const int ArenaColourCount = 3;
    /// <summary>The size of one battle colour record.</summary>
    public const int ArenaColourSize = 17;
    /// <summary>The number of glyphs in the nameplate font.</summary>
    public const int GlyphCount = 43;
    /// <summary>An event-script address in the fighting-mode image.</summary>
    public const uint EventScript = 0x800910C4;
    /// <summary>The number of common battle textures.</summary>
    public const int CommonTextureCount = 36;

    /// <summary>Unpacks the fighting-mode image from a disc.</summary>
    public BattlingProgram(BramezoDisc disc)
    {
        Disc = disc ?? throw new ArgumentNullException(nameof(disc));
        Executable = disc.Executable();
        if (Executable.Length < 2076)
            throw new InvalidDataException("The boot executable has no header.");
        _japanese = BramezoExecutable.IsJapanese(Executable);
        // On a Japanese disc the data region from 0x80091000 lies 0x54 bytes earlier than on other
        // discs.
        _dataDelta = _japanese ? -0x54 : 0;
        // The kernel module table holds one word per module. Module 4 is read at 0x8004EAB0 and
        // gives the image's file id in directory 1.
        int start = (int)ExecutableWord(ModuleTable + Module * 4);
        Image = BramezoDisc.Unpack(KernelFile(ModuleDirectory, start));
        // Entry sits at offset 0x193A0, so 0x193A4 bytes are the least that hold its word.
        // Japanese images skip this check.
        if (!_japanese && (Image.Length < 0x193A4 || Word(Entry) != EntryWord))
            throw new InvalidDataException(
                "This disc does not hold the expected Battling program (kernel module 4).");
    }

    /// <summary>Reads one kernel file, in order within its directory.</summary>
    /// <remarks>The id includes the directory's two header entries.</remarks>
    public byte[] KernelFile(int directory, int id)
    {
        if (id < 1)
            throw new InvalidDataException(
                $"Kernel file id {id} under directory 0x{directory:x} is not a file id.");
        // A negative directory entry marks a directory the disc lacks.
        if (directory is < 0 || directory >= Disc.Directories.Count || Disc.Directories[directory] < 0)
            throw new InvalidDataException($"The disc has no directory 0x{directory:x}.");
        // Ids count the directory's two header entries, so id 2 is the first file, index 0.
        return Disc.DirectoryFile(directory, id - 2);
    }

    /// <summary>Reads one unpacked data file of directory 0x30.</summary>
    /// <remarks>The portraits file is returned as it lies on the disc.</remarks>
    public byte[] DataFile(int id)
        => id == PortraitsFile ? KernelFile(DataDirectory, id) : BramezoDisc.Unpack(KernelFile(DataDirectory, id));

    /// <summary>Reads the packed sound set (data file 2).</summary>
    public byte[] SoundSet()
    {
        byte[] data = KernelFile(DataDirectory, 2);
        // A sound set needs the "seds" magic and at least 24 bytes.
        if (data.Length < 24 || !data.AsSpan(0, 4).SequenceEqual("seds"u8))
            throw new InvalidDataException("The Battling sound set (data file 2) is not a seds.");
        return data;
    }

    /// <summary>Reads one Gear file.</summary>
    public byte[] GearFile(int gear)
    {
        // The unsigned cast also rejects negative gears.
        if ((uint)gear >= GearCount)
            throw new ArgumentOutOfRangeException(nameof(gear), gear,
                "The Battling program knows Gears 0..48.");
        // Gear 0 is id 2 because of the two header entries.
        return BramezoDisc.Unpack(KernelFile(GearDirectory, gear + 2));
    }

    /// <summary>The number of 2048-byte sectors a Gear file occupies on its own.</summary>
    public int GearFileSectors(int gear)
        => (KernelFile(GearDirectory, gear + 2).Length + 2047) / 2048;

    /// <summary>Converts an address to an offset into the image, checking that the range lies inside it.</summary>
    private int At(uint address, int size)
    {
        // Addresses from 0x80091000 up move by _dataDelta. For example, on a Japanese disc
        // 0x80091178 maps to 0x21688 - 0x54 = 0x21634. An address below Base wraps to a huge uint
        // and fails the length test.
        long o = (long)(address - Base) + (address >= 0x80091000 ? _dataDelta : 0);
        if (o < 0 || o + size > Image.Length)
            throw new InvalidDataException($"Address {address:x8} lies outside the Battling program.");
        return (int)o;
    }

    /// <summary>Gets bytes by their fixed executable address.</summary>
    public ReadOnlySpan<byte> Bytes(uint address, int count)
        => Image.AsSpan(At(address, count), count);

    /// <summary>Reads the little-endian word at an address.</summary>
    public uint Word(uint address)
        => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(address, 4));

    /// <summary>Reads the little-endian signed halfword at an address.</summary>
    public short Half(uint address)
        => BinaryPrimitives.ReadInt16LittleEndian(Bytes(address, 2));

    /// <summary>Gets bytes by their fixed address in the boot executable.</summary>
    public ReadOnlySpan<byte> ExecutableBytes(uint address, int count)
    {
        int offset = BramezoExecutable.FileOffset(Executable, address);
        // Offsets below 2048 fall in the executable's header and are rejected.
        if (offset < 2048 || offset + count > Executable.Length)
            throw new InvalidDataException($"Address {address:x8} lies outside the boot executable.");
        return Executable.AsSpan(offset, count);
    }

    /// <summary>Reads the little-endian word at an address of the boot executable.</summary>
    public uint ExecutableWord(uint address)
        => BinaryPrimitives.ReadUInt32LittleEndian(ExecutableBytes(address, 4));

    /// <summary>The immediate a constructing word carries in its low halfword.</summary>
    private ushort Immediate(uint address, int register)
    {
        uint word = Word(address);
        // In MIPS this upper halfword is an ori from register zero into the given register, so the
        // low halfword is the loaded constant.
        if (word >> 16 != (0x3400 | register))
            throw new InvalidDataException(
                $"Unexpected Battling instruction {word:x8} at {address:x8}.");
        return (ushort)word;
    }

    /// <summary>Returns the call-combo transition table, 32 bytes.</summary>
    public byte[] ComboTree()
        => Bytes(0x80091178, RuleRecordSize).ToArray();

    /// <summary>Returns the Computer's finisher sequences, 21 halfwords.</summary>
    public byte[] ComputerSequences()
        => Bytes(0x800925A4, 21 * 2).ToArray();

    /// <summary>Reads the animation types, two bytes each.</summary>
    public BattlingAnimationType[] AnimationTypes()
    {
        ReadOnlySpan<byte> bytes = Bytes(0x80091130, AnimationTypeCount * 2);
        var types = new BattlingAnimationType[AnimationTypeCount];
        for (int i = 0; i < types.Length; i++)
        {
            byte echo = bytes[i * 2];
            sbyte viewer = (sbyte)bytes[i * 2 + 1];
            // Echo must be 0..3. Viewer may be -1 or any animation type index.
            if (echo > 3 || viewer < -1 || viewer >= AnimationTypeCount)
                throw new InvalidDataException($"Battling animation type {i} is invalid.");
            types[i] = new BattlingAnimationType(echo, viewer);
        }
        return types;
    }

    /// <summary>Reads the projectile types, eight bytes each.</summary>
    public BattlingProjectileType[] ProjectileTypes()
    {
        var types = new BattlingProjectileType[ProjectileTypeCount];
        for (int i = 0; i < types.Length; i++)
        {
            uint address = 0x800910F4 + (uint)i * 8;
            ReadOnlySpan<byte> record = Bytes(address, 8);
            ushort script = BinaryPrimitives.ReadUInt16LittleEndian(record);
            // Scripts above 0x1000 are rejected, so the stored short is never negative.
            if (script > 0x1000)
                throw new InvalidDataException($"Battling projectile type {i} is invalid.");
            types[i] = new BattlingProjectileType(
                (short)script, record[2], record[3], record[4], record[5], record[6]);
        }
        return types;
    }

    /// <summary>Reads each Gear's class bits from the executable's class switch.</summary>
    public byte[] ClassBits()
    {
        // An ori into register 2 carries its bits in the low halfword; any other word carries none.
        int Ori(uint word)
            => word >> 16 == 0x3442 ? (int)word & 0xFFFF : 0;
        // These words must be addiu -3, the sltiu bound, the beq to the exit, lui 0x8007 and the
        // table lw. They give the first Gear, the case count, the exit and the table base.
        uint c0 = Word(0x80084D5C), c4 = Word(0x80084D60), c8 = Word(0x80084D64);
        uint cc = Word(0x80084D70), d0 = Word(0x80084D78);
        if (c0 != 0x2484FFFD || c4 >> 16 != 0x2C82 || c8 >> 16 != 0x1040 || cc != 0x3C018007u
            || d0 >> 16 != 0x8C22)
            throw new InvalidDataException("Unexpected Battling Gear class switch.");
        const int firstGear = 3;
        int count = (ushort)c4;
        // A beq target is the delay-slot address plus its signed offset times four. This gives the
        // switch's exit.
        uint loop = (uint)(0x80084D68 + ((short)c8 << 2));
        // The lw base comes from lui 0x8007 and its offset is sign-extended, so the jump table is
        // at 0x80070000 plus the signed immediate.
        uint branch = (uint)(0x80070000 + (short)d0);
        var bits = new byte[GearCount];
        // Gears below 3, and any past the switch's bound, keep class bits 0.
        for (int gear = firstGear; gear < Math.Min(GearCount, firstGear + count); gear++)
        {
            uint code = Word(branch + (uint)((gear - firstGear) * 4));
            int value = 0, guard = 0;
            uint next;
            for (; code != loop; code = next)
            {
                // This stops a case that loops or never reaches the exit instead of spinning
                // forever.
                if (++guard > 64)
                    throw new InvalidDataException(
                        $"The Battling class case of Gear {gear} does not reach its exit.");
                uint word = Word(code);
                next = code + 4;
                // Opcode 2 is j. The target keeps the top four address bits, and the delay-slot
                // word still runs, so its ori counts too.
                if (word >> 26 == 2)
                {
                    uint target = (code & 0xF0000000) | ((word & 0x3FFFFFF) << 2);
                    value |= Ori(Word(code + 4));
                    next = target;
                }
                else
                    value |= Ori(word);
            }
            bits[gear] = (byte)value;
        }
        return bits;
    }

    /// <summary>Reads the battle Gear names in table order.</summary>
    public string[] GearNames()
    {
        const uint table = 0x80091964;
        var names = new string[GearCount];
        for (int gear = 0; gear < GearCount; gear++)
        {
            uint row = table + (uint)gear * 12;
            // Each 12-byte row starts with its own Gear number. The name pointer sits at +8.
            if (Word(row) != (uint)gear)
                throw new InvalidDataException("The Battling Gear table is out of order.");
            uint pointer = Word(row + 8);
            // At checks only the first byte. The scan below finds the terminator.
            int i = At(pointer, 1), end = i;
            while (end < Image.Length && Image[end] != 0)
                end++;
            // An empty name, or one running to the image end with no zero byte, is rejected.
            if (end == i || end == Image.Length)
                throw new InvalidDataException($"Battling Gear {gear} has no name.");
            for (int j = i; j < end; j++)
            {
                byte b = Image[j];
                // Only printable ASCII, 0x20 to 0x7E, is accepted.
                if (b < 0x20 || b >= 127)
                    throw new InvalidDataException($"Battling Gear {gear} has an invalid name.");
            }
            names[gear] = Encoding.ASCII.GetString(Image, i, end - i);
        }
        return names;
    }

    /// <summary>Reads the two pad axis tables, 16 bytes each.</summary>
    public (byte[] X, byte[] Y) PadAxes()
    {
        byte[] x = ExecutableBytes(0x8005020C, 16).ToArray();
        byte[] y = ExecutableBytes(0x8005021C, 16).ToArray();
        // Both axis tables must start with 0x80.
        if (x[0] != 0x80 || y[0] != 0x80)
            throw new InvalidDataException("Unexpected pad axis tables.");
        return (x, y);
    }

    /// <summary>Reads the three battle colour records.</summary>
    public BattlingArenaColours[] ArenaColours()
    {
        const uint table = 0x8009178C;
        // The lookup must scale the index by 17 (shift by 4, then add once) and build the table
        // address. The lui half adds 0x8000 because addiu sign-extends its low half. Here 0x178C
        // is below 0x8000, so the high half is 0x8009.
        if (Word(0x80082A98) != 0x31100 || Word(0x80082A9C) != 0x431021 ||
            Word(0x80082AA0) != 0x3C030000 + ((table + 0x8000) >> 16) ||
            Word(0x80082AA4) != 0x24630000 + (table & 0xFFFF))
            throw new InvalidDataException("Unexpected Battling arena colour lookup.");
        var records = new BattlingArenaColours[ArenaColourCount];
        for (int i = 0; i < records.Length; i++)
        {
            ReadOnlySpan<byte> r = Bytes(table + (uint)(i * ArenaColourSize), ArenaColourSize);
            records[i] = new BattlingArenaColours(
                r[0], r[1], r[2], r[8], r[9], r[10], r[12], r[13], r[14]);
        }
        return records;
    }

    /// <summary>Names the record the opponent selects, by its two immediates and the zero root.</summary>
    public (int Root, int Index, int Record) ArenaColourByOpponent()
    {
        // These words are checked so the two immediates read next still feed the stored record
        // choice.
        if (Word(0x80085708) != 0x10800007 || Word(0x80085764) >> 16 != 0x1462 ||
            Word(0x80085770) != 0xA03028B4)
            throw new InvalidDataException("Unexpected Battling arena colour selection.");
        int record = Immediate(0x8008570C, 16), index = Immediate(0x80085760, 2);
        // Immediates are unsigned, so only the upper bounds need testing.
        if (record >= ArenaColourCount || index >= GearCount)
            throw new InvalidDataException("The Battling arena colour selection names a missing record.");
        return (0, index, record);
    }

    /// <summary>Reads the battle terrain's horizon from its loading instruction.</summary>
    public int Horizon()
        => Immediate(0x80081E08, 2);

    /// <summary>Reads the record and part index of the hidden-part rule.</summary>
    public (int Record, int Part) ExtraHiddenPart()
    {
        uint u2 = Word(0x80074A88);
        // The rule must load a byte at 0x909 of register 4, compare it with bne, and load a word.
        // That word offset divided by 4 is the part, so 0x18 gives part 6.
        if (Word(0x80074A78) != 0x90830909 || Word(0x80074A80) >> 16 != 0x1462 ||
            u2 >> 16 != 0x8CE2 || (u2 & 3) != 0)
            throw new InvalidDataException("Unexpected Battling hidden-part rule.");
        return ((int)Immediate(0x80074A7C, 2), (int)(u2 & 0xFFFF) / 4);
    }

    /// <summary>Reads the nameplate font's 43 glyph records.</summary>
    public BattlingGlyph[] Glyphs()
    {
        ReadOnlySpan<byte> bytes = Bytes(0x80091230, GlyphCount * 4);
        var glyphs = new BattlingGlyph[GlyphCount];
        for (int i = 0; i < glyphs.Length; i++)
            glyphs[i] = new BattlingGlyph(
                bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        return glyphs;
    }

    /// <summary>
    ///  Maps one message character to glyph-record indices.  Digits run 0..9 and A..Z run 10..35;
    ///  the other characters from space to ':' take the index their printer case loads.
    /// </summary>
    public Dictionary<char, int> GlyphLookup()
    {
        // This pins the digit path (subtract '0', below 10) and the letter path (subtract 0x37,
        // below 26 and 27). For example, 'C' (0x43) maps to 12.
        if (Word(0x8007E8AC) != 0x2483FFD0 || Word(0x8007E8B0) != 0x2C62000A ||
            Word(0x8007E8C4) != 0x2C42001A || Word(0x8007E8D4) != 0x2484FFC9 ||
            Word(0x8007E8D8) != 0x2C62001B)
            throw new InvalidDataException("Unexpected Battling glyph lookup.");
        var map = new Dictionary<char, int>();
        for (int d = 0; d < 10; d++)
            map[(char)('0' + d)] = d;
        for (int l = 0; l < 26; l++)
            map[(char)('A' + l)] = 10 + l;
        // This covers space through ':', skipping the digits already mapped.
        for (int i = 0x20; i < 0x3B; i++)
            if (!map.ContainsKey((char)i))
            {
                // The printer switch has one word per character from space. The pointer 0x8007E934
                // is taken as a case with no glyph, and the character is left unmapped.
                uint pointer = Word(0x8006FE1C + (uint)(i - 0x20) * 4);
                if (pointer != 0x8007E934)
                {
                    uint opcode = Word(pointer), value = Word(pointer + 4);
                    // A glyph case must be a j to 0x8007E93C with an ori into register 4 in its
                    // delay slot. The ori constant is the glyph index.
                    if (opcode != 0x0801FA4F || value >> 16 != 0x3404 || (value & 0xFFFF) >= GlyphCount)
                        throw new InvalidDataException("Unexpected Battling glyph lookup case.");
                    map[(char)i] = (int)value & 0xFFFF;
                }
            }
        return map;
    }

    /// <summary>Reads the name area's 16-colour palette.</summary>
    public ushort[] NameplateClut()
    {
        // Sixteen two-byte entries fill exactly RuleRecordSize, 32 bytes.
        ReadOnlySpan<byte> bytes = Bytes(0x80091814, RuleRecordSize);
        var clut = new ushort[16];
        for (int i = 0; i < clut.Length; i++)
            clut[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]);
        return clut;
    }

    /// <summary>Returns the 32-byte terrain corner table, each byte 0 or 15.</summary>
    public byte[] CornerTable()
    {
        byte[] table = Bytes(0x80091934, RuleRecordSize).ToArray();
        foreach (byte value in table)
            if (value is not (0 or 15))
                throw new InvalidDataException("Invalid Battling terrain corner table.");
        return table;
    }

    /// <summary>The rule records, one 32-byte record per Gear.</summary>
    public byte[] RuleRecords()
    {
        byte[] file = DataFile(RulesFile);
        if (file.Length < 16)
            throw new InvalidDataException("Truncated Battling rule file.");
        uint format = BinaryPrimitives.ReadUInt32LittleEndian(file);
        uint text = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        uint data = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(8));
        uint end = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(12));
        // Offsets must run text ≤ data ≤ end ≤ length. The record region must be exactly 49 × 32 =
        // 1568 bytes.
        if (format != 2 || text > data || data > end || end > file.Length ||
            end - data != GearCount * RuleRecordSize)
            throw new InvalidDataException("Unexpected Battling rule file layout.");
        return file[(int)data..(int)end];
    }

    /// <summary>The message text region of the rule file.</summary>
    public byte[] Messages()
    {
        byte[] file = DataFile(RulesFile);
        uint text = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4));
        uint data = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(8));
        // An empty message region (text equal to data) is rejected.
        if (text >= data || data > file.Length)
            throw new InvalidDataException("Unexpected Battling rule file layout.");
        return file[(int)text..(int)data];
    }

    /// <summary>One unsigned word of the lesson-text offset table; index 0..9.</summary>
    public uint Lesson(int index)
        => (uint)index < 10 ? Word(0x8009105C + (uint)index * 4)
            : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>Decodes the terrain block: a 128-cell square of four-byte cells.</summary>
    public BattlingTerrain Terrain()
    {
        byte[] block = DataFile(TerrainFile);
        // 128 × 128 cells × 4 bytes = 65536 bytes at least. Extra bytes are ignored.
        if (block.Length < 128 * 128 * 4)
            throw new InvalidDataException("Truncated Battling terrain.");
        var cells = new uint[128 * 128];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(i * 4));
            // Cells must leave bits 26 and 27 clear.
            if ((cells[i] & 0x0C000000u) != 0)
                throw new InvalidDataException("A Battling terrain cell uses an unread bit.");
        }
        return new BattlingTerrain(cells);
    }

    /// <summary>The thirty-six common textures of data file 5.</summary>
    public PsxTim[] CommonTextures()
    {
        byte[] archive = DataFile(TexturesFile);
        int[] offsets = ResourceContainer.Offsets(archive, CommonTextureCount, CommonTextureCount, true);
        if (offsets.Length != CommonTextureCount)
            throw new InvalidDataException("Unexpected Battling texture archive.");
        var images = new PsxTim[offsets.Length];
        for (int i = 0; i < images.Length; i++)
            images[i] = PsxTim.Read(archive, offsets[i]);
        return images;
    }
}
