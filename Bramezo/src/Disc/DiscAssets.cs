using System.Buffers.Binary;

namespace Bramezo.Disc;

/// <summary>A Gear's battle model together with its animation resource.</summary>
public sealed class GearRigData
{
    /// <summary>The rig's number.</summary>
    public required int Resource { get; init; }
    /// <summary>The model's own VRAM: its pictures and palettes on the framebuffer they were drawn with.</summary>
    public required PsxVram Vram { get; init; }
    public required VramPictureSet Textures { get; init; }
    public required MeshModel Geometry { get; init; }
    public required RigBone[] Bones { get; init; }
    /// <summary>The configuration's scale, read in units of 1/4096.</summary>
    public required double Scale { get; init; }
    public required bool Relocated { get; init; }
    public required int DefaultPose { get; init; }
    /// <summary>The animation packs: the pose archive first, then the programs.</summary>
    public required byte[][] Animation { get; init; }
    /// <summary>The top bit of the configuration's default pose byte.</summary>
    public required bool DefaultPoseDynamic { get; init; }
    /// <summary>The model's four parts (textures, geometry, bones, configuration), for the model browser.</summary>
    public required byte[][] ModelParts { get; init; }
    /// <summary>The pose archive (animation part 0), or none when the resource has no poses.</summary>
    public byte[][] Poses => Animation[0].Length == 0 ? Array.Empty<byte[]>() : ResourceContainer.Split(Animation[0], 1, 0xff);
    /// <summary>Animation programs: every animation part from part 1 upward.</summary>
    public byte[][] Programs => Animation[1..];
    /// <summary>The animation resource's last part, when the part before it closes with a table of its own length.</summary>
    public byte[]? TableEnd { get; init; }
    public byte[] Configuration { get; init; } = Array.Empty<byte>();

    /// <summary>Animation program <paramref name="animation"/>: none for an empty part, and one past the last
    /// program (== <see cref="Programs"/>.Length) is the table end.</summary>
    public byte[]? Program(int animation)
    {
        var programs = Programs;
        // The unsigned compare sends negative numbers to the last test, so they give null.
        if ((uint)animation < (uint)programs.Length)
            return programs[animation].Length == 0 ? null : programs[animation];
        return animation == programs.Length ? TableEnd : null;
    }

    private static ushort U16(byte[] data, int at)
    {
        if (at < 0 || at + 2 > data.Length) throw new InvalidDataException($"Gear pose read at 0x{at:x} is outside its {data.Length} bytes.");
        return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
    }

    /// <summary>
    /// The bits are reinterpreted, so 0xffff reads as -1.
    /// </summary>
    internal static short S16(byte[] data, int at) => unchecked((short)U16(data, at));

    /// <summary>The first pose applied over a zero pose; it must be complete and uncompressed.</summary>
    public RigPoseSample BasePose()
    {
        if (Poses.Length == 0) throw new InvalidDataException("Gear has no poses.");
        var data = Poses[0];
        if (U16(data, 6) != 1 || (U16(data, 4) & 3) != 0)
            throw new InvalidDataException("Gear base pose requires a complete uncompressed pose.");
        // The base pose is laid over an all-zero pose sized to the bone table.
        return Pose(data, new(new int[Bones.Length, 3], new int[Bones.Length, 3])).Sample;
    }

    /// <summary>A pose's stored rotations and translations laid over <paramref name="from"/>, which is not changed,
    /// and the offset where the stored values end.</summary>
    public (RigPoseSample Sample, int End) Pose(byte[] data, RigPoseSample from)
    {
        // Copies, so the caller's pose stays unchanged.
        var rotations = (int[,])from.Rotations.Clone();
        var translations = (int[,])from.Translations.Clone();
        int flags = U16(data, 4);
        int kind = U16(data, 6);
        int fullRot = U16(data, 12);
        int fullTrans = U16(data, 14);
        // An incremental pose has a 24-byte header, then one 6-byte track record for the root and
        // one per counted bone before its stored values; with 10 at offset 12, values start at 24
        // + 11 * 6 = 90.
        int at = kind == 0 ? 24 + (fullRot + 1) * 6 : 24;
        for (int i = 0; i < rotations.GetLength(0); i++)
        {
            // Flag bits 0 and 1 drop the stored rotations and translations; bones past either
            // count keep the starting pose's values. A bone's rotation and translation are stored
            // next to each other.
            if ((flags & 1) == 0 && i < fullRot)
            {
                for (int k = 0; k < 3; k++) rotations[i, k] = S16(data, at + k * 2);
                at += 6;
            }
            if ((flags & 2) == 0 && i < fullTrans)
            {
                for (int k = 0; k < 3; k++) translations[i, k] = S16(data, at + k * 2);
                at += 6;
            }
        }
        return (new(rotations, translations), at);
    }

    /// <summary>The base pose, then one pose per keyframe step, each track applied in record order.</summary>
    public List<RigPoseSample> Keyframes(byte[] data, RigPoseSample from, bool loop)
    {
        int frames = U16(data, 2);
        // Encoding 0 is the incremental form; encoding 1 is a complete pose.
        int kind = U16(data, 6);
        var (basePose, basePoseEnd) = Pose(data, from);
        var poses = new List<RigPoseSample> { basePose };
        // A complete pose has no tracks, so only the base pose is returned.
        if (kind != 0) return poses;
        int fullTrans = U16(data, 12);
        int bonesAnim = basePose.Rotations.GetLength(0);
        var tracks = new List<(int Bone, int Channel, int Offset, int Flags)>();
        // Only as many bone records are read as both the bone count and the count at offset 12
        // allow.
        for (int i = 0; i < Math.Min(bonesAnim, fullTrans); i++)
        {
            int rec = 24 + (i + 1) * 6;
            int rotationOffset = S16(data, rec);
            int translationOffset = S16(data, rec + 2);
            int rotationFlags = data[rec + 4];
            int translationFlags = data[rec + 5];
            foreach (var (channel, offset, flags) in new[] { (0, rotationOffset, rotationFlags), (1, translationOffset, translationFlags) })
            {
                // A negative offset means the channel has no track.
                if (offset < 0) continue;
                int mode = flags & 0x0f;
                if (mode is not (0 or 1))
                    throw new InvalidDataException($"Gear animation channel mode {flags & 0x0f} (bone {i}, {(channel == 0 ? "rotation" : "translation")}) is not decoded.");
                // Track offsets count from the end of the stored full values, not from the start
                // of the pose.
                tracks.Add((i, channel, basePoseEnd + offset, flags));
            }
        }
        var rotations = (int[,])basePose.Rotations.Clone();
        var translations = (int[,])basePose.Translations.Clone();
        // Non-looping animations take frames - 1 steps and looping ones take frames, never fewer
        // than one; 10 frames give 9 steps (10 poses) or 10 steps (11 poses).
        for (int frame = 0; frame < Math.Max(1, loop ? frames : frames - 1); frame++)
        {
            for (int track = 0; track < tracks.Count; track++)
            {
                var (bone, channel, position, flags) = tracks[track];
                var values = channel == 0 ? rotations : translations;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Bits 4, 5 and 6 drop the X, Y and Z axis: it keeps its value and takes no
                    // bytes from the stream.
                    if ((flags & (0x10 << axis)) != 0) continue;
                    // Mode 0 stores each kept axis as an absolute 16-bit value; mode 1 stores a
                    // signed byte delta, where the byte -128 escapes to a following absolute
                    // 16-bit value.
                    bool absolute = (flags & 0x0f) == 0;
                    int value;
                    if (absolute)
                    {
                        value = S16(data, position);
                        position += 2;
                    }
                    else
                    {
                        if (position >= data.Length) throw new InvalidDataException("Gear animation track runs past its pose.");
                        value = unchecked((sbyte)data[position++]);
                        if (value == -128) { value = S16(data, position); position += 2; absolute = true; }
                    }
                    values[bone, axis] = absolute ? value : values[bone, axis] + value;
                }
                // The advanced read position is stored back so the next frame continues this
                // track's stream where this one stopped.
                tracks[track] = (bone, channel, position, flags);
            }
            // Each pose gets its own copies because the working arrays keep changing in later
            // frames.
            poses.Add(new((int[,])rotations.Clone(), (int[,])translations.Clone()));
        }
        return poses;
    }

    /// <summary>The root displacement at each keyframe, or none when the pose is not incremental or has no root
    /// translation stream. A root rotation stream is not decoded.</summary>
    public List<(short X, short Y, short Z)>? RootMotion(byte[] data, bool loop)
    {
        if (data.Length < 24) throw new InvalidDataException("Truncated Gear root-motion header.");
        int frames = U16(data, 2);
        int flags = U16(data, 4);
        // Encoding 0 is the incremental form; encoding 1 is a complete pose.
        if (U16(data, 6) != 0) return null;
        // The root record is the first record slot: rotation offset, translation offset, and at
        // byte 29 the translation flags, laid out like a bone's.
        short rootRotation = S16(data, 24), rootTranslation = S16(data, 26);
        int rootTrackMode = data[29];
        if (rootRotation >= 0) throw new InvalidDataException("A Gear root rotation stream is not decoded.");
        if (rootTranslation < 0) return null;
        // Mode 2 stores every kept axis as a 16-bit displacement per frame.
        if ((rootTrackMode & 0x0f) != 2) throw new InvalidDataException($"Gear root translation stream mode {rootTrackMode & 0x0f} is not decoded.");
        int fullRot = U16(data, 12), fullTrans = U16(data, 14);
        // The stream start comes from the header counts alone: 24 bytes, the root and bone
        // records, then 6 bytes per stored rotation and translation unless flag bit 0 or 1 drops
        // them; counts of 10 and 10 with flags 0 give 210.
        int trackStart = 24 + (fullRot + 1) * 6;
        if ((flags & 1) == 0) trackStart += fullRot * 6;
        if ((flags & 2) == 0) trackStart += fullTrans * 6;
        int position = trackStart + rootTranslation;
        var motion = new List<(short X, short Y, short Z)>();
        for (int frame = 0; frame < Math.Max(1, loop ? frames : frames - 1); frame++)
        {
            // A dropped axis reports zero displacement.
            var step = new short[3];
            for (int axis = 0; axis < 3; axis++)
            {
                if ((rootTrackMode & (0x10 << axis)) != 0) continue;
                step[axis] = S16(data, position);
                position += 2;
            }
            motion.Add((step[0], step[1], step[2]));
        }
        return motion;
    }

    /// <summary>One disassembled animation program: opcode, argument byte and operands, up to the end opcode.</summary>
    public static List<RigInstruction> Disassemble(byte[] program)
    {
        var instructions = new List<RigInstruction>();
        int at = 0;
        // Stops when fewer than two bytes remain; the end opcode is kept in the list before
        // stopping.
        while (at + 2 <= program.Length)
        {
            int opcode = program[at];
            int argument = program[at + 1];
            // Without a known operand size the next instruction cannot be found.
            if (!OperandBytes.TryGetValue(opcode, out int operands))
                throw new InvalidDataException($"Gear program opcode 0x{opcode:x2} at 0x{at:x} has no known operand size.");
            if (at + 2 + operands > program.Length)
                throw new InvalidDataException($"Gear program opcode 0x{opcode:x2} at 0x{at:x} runs past the program.");
            instructions.Add(new RigInstruction(at, opcode, argument, program[(at + 2)..(at + 2 + operands)]));
            at += 2 + operands;
            if (opcode == 0) break;
        }
        return instructions;
    }

    /// <summary>Operand bytes that follow each opcode's two-byte head.</summary>
    public static readonly IReadOnlyDictionary<int, int> OperandBytes = new Dictionary<int, int>
    {
        [0x00] = 0,                 // program end
        [0x01] = 2,
        [0x08] = 0, [0x09] = 0, [0x0a] = 0,
        [0x0c] = 0,
        [0x10] = 0, [0x11] = 2,
        [0x13] = 4,
        [0x19] = 0,
        [0x1d] = 18,
        [0x1e] = 0, [0x21] = 0,
        [0x23] = 2,
        [0x32] = 2,
        [0x37] = 2,
        [0x41] = 6, [0x48] = 0, [0x4b] = 6, [0x4c] = 6, [0x4d] = 6, [0x62] = 8,
    };
}

/// <summary>Where a Gear's model lives on the disc.</summary>
public static class GearRigSource
{
    /// <summary>Gear numbers are positions of files 1721, 1723, and so on, where each model is preceded by its animation.</summary>
    public const int ModelFile = 1721, AnimationFile = 1720;
    /// <summary>The number of rigs.</summary>
    public const int Count = 96;

    /// <summary>
    /// Files alternate animation then model: rig r uses 1720 + 2r and 1721 + 2r.
    /// </summary>
    public static GearRigData Load(BramezoDisc disc, int resource) =>
        Load(resource, disc.DirectoryFile(4, ModelFile + resource * 2),
            disc.DirectoryFile(4, AnimationFile + resource * 2));

    /// <summary>Decodes a rig from its model and animation resources.</summary>
    public static GearRigData Load(int resource, byte[] modelResource, byte[] animationResource)
    {
        var model = ResourceContainer.Split(modelResource, 1, 0xff);
        var animation = ResourceContainer.Split(animationResource, 1, 0xff);
        if (model.Length < 4) throw new InvalidDataException($"Rig {resource} model resource has {model.Length} parts; four expected.");
        var config = ResourceContainer.Split(model[3], 1, 0xff)[0];
        if (config.Length < 14) throw new InvalidDataException($"Rig {resource} config is {config.Length} bytes.");
        // Bit 2 of the word at 12 being clear selects the texture upload and picture set mode, and
        // is kept as Relocated.
        bool sony = (BinaryPrimitives.ReadUInt16LittleEndian(config.AsSpan(12)) & 4) == 0;
        var vram = new PsxVram();
        ModelTextures.Upload(vram, model[0], sony);
        var textures = new VramPictureSet(vram, sony);
        var geometry = FieldModelMeshes.Build(FieldModelDecoder.Decode(model[1], false), textures, false);
        // Bone table: (structure, parent) pairs up to the first that names no geometry block.
        var bonesOnDisc = new List<(int Structure, int Parent)>();
        for (int offset = 0; offset + 4 <= model[2].Length; offset += 4)
        {
            short structure = BinaryPrimitives.ReadInt16LittleEndian(model[2].AsSpan(offset)), parent = BinaryPrimitives.ReadInt16LittleEndian(model[2].AsSpan(offset + 2));
            // A structure of -1 keeps a bone with no geometry; any other value outside the
            // geometry's blocks ends the table.
            if (structure != -1 && (structure < 0 || structure >= geometry.Blocks.Count)) break;
            bonesOnDisc.Add((structure, parent));
        }
        if (animation.Length < 2) throw new InvalidDataException($"Rig {resource} animation resource has {animation.Length} parts.");
        var pack = AnimationParts(animation);
        // The base pose is the first file of the pose archive.
        var file = ResourceContainer.Split(pack[0], 1, 0xff)[0];
        int flags = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4));
        int kind = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(6));
        if (kind != 1 || (flags & 3) != 0)
            throw new InvalidDataException($"Rig {resource} base pose uses encoding {kind} with flags {flags:#x}; a complete uncompressed pose (encoding 1) is required.");
        int fullRot = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(12));
        int fullTrans = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(14));
        int p = 24;
        var bones = new RigBone[bonesOnDisc.Count];
        for (int i = 0; i < bonesOnDisc.Count; i++)
        {
            short rx = 0, ry = 0, rz = 0, tx = 0, ty = 0, tz = 0;
            // Base pose values are read per bone, rotation then translation, only while the bone
            // is below each count; the rest stay zero.
            if (i < fullRot) { rx = GearRigData.S16(file, p); ry = GearRigData.S16(file, p + 2); rz = GearRigData.S16(file, p + 4); p += 6; }
            if (i < fullTrans) { tx = GearRigData.S16(file, p); ty = GearRigData.S16(file, p + 2); tz = GearRigData.S16(file, p + 4); p += 6; }
            var (structure, parent) = bonesOnDisc[i];
            // Negative parents pass this check, and a parent may come later in the table.
            if (parent >= bonesOnDisc.Count || parent == i) throw new InvalidDataException($"Rig {resource} bone {i} has parent {parent}.");
            bones[i] = new RigBone(structure, parent, rx, ry, rz, tx, ty, tz);
        }
        // 4096 means 1.0, so 2048 gives 0.5.
        double scale = BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(8)) / 4096.0;
        return new()
        {
            Resource = resource, Vram = vram, Textures = textures, Geometry = geometry, Bones = bones, Scale = scale,
            Relocated = sony, DefaultPose = config[10] & 0x7f, DefaultPoseDynamic = (config[10] & 0x80) != 0, Animation = pack, ModelParts = model,
            TableEnd = TableEndPart(animation), Configuration = config,
        };
    }

    private static byte[]? TableEndPart(byte[][] animationResource)
    {
        // The part opens with a count n and n words, and the word after them must equal the part's
        // byte length; n = 3 puts that word at 16.
        byte[] part = animationResource[^2];
        int frames = BinaryPrimitives.ReadInt32LittleEndian(part);
        int at = 4 + frames * 4;
        if (at + 4 > part.Length || BinaryPrimitives.ReadInt32LittleEndian(part.AsSpan(at)) != part.Length)
            return null;
        return animationResource[^1];
    }

    /// <summary>A Gear's animation packs: the resource's second-to-last part, split.</summary>
    public static byte[][] AnimationParts(byte[][] animationResource) =>
        ResourceContainer.Split(animationResource[^2], 1, 0xff);

    public static byte[][] AnimationParts(byte[] animationResource) =>
        AnimationParts(ResourceContainer.Split(animationResource, 1, 0xff));

    /// <summary>A party Gear's model: a byte per Gear in the battle overlay's table at 0x800c3508; the model and
    /// animation files are that byte minus one and the byte itself.</summary>
    public static GearRigData PartyGear(BramezoDisc disc, byte[] battleOverlay, int gear)
    {
        // Mapped address minus the overlay base gives the file offset, 0x800c3508 - 0x8006faf0 =
        // 0x53a18; entries are two bytes apart and only the first byte is read.
        int index = (int)(PartyGearTable - BattleOverlayBase) + gear * 2;
        if (gear < 0 || index >= battleOverlay.Length) throw new InvalidDataException($"Party Gear {gear} is outside the battle overlay's table at {PartyGearTable:x8}.");
        int number = battleOverlay[index];
        // A zero byte would name file -1.
        if (number == 0) throw new InvalidDataException($"Party Gear {gear} has no battle model bank ({PartyGearTable:x8} entry 0).");
        // The rig number is the Gear index, not the file number.
        return Load(gear, disc.DirectoryFile(PartyGearDirectory, number - 1), disc.DirectoryFile(PartyGearDirectory, number));
    }

    /// <summary>The battle overlay's directory and file.</summary>
    public const int BattleOverlayDirectory = 1, BattleOverlayFile = 14;
    /// <summary>The Gear table and the overlay's mapped base.</summary>
    public const uint PartyGearTable = 0x800c3508, BattleOverlayBase = 0x8006faf0;
    /// <summary>The directories of party, enemy and ability Gears.</summary>
    public const int PartyGearDirectory = 41, EnemyDirectory = 13, AbilityGearDirectory = 40;

    /// <summary>An ability Gear: number 256 + byte; models at file number*2-1 and number*2.</summary>
    public static GearRigData AbilityGear(BramezoDisc disc, int number) =>
        Load(256 + number, disc.DirectoryFile(AbilityGearDirectory, number * 2 - 1), disc.DirectoryFile(AbilityGearDirectory, number * 2));

    /// <summary>The entry whose model each Gear entry of an enemy roster uses: its own when it names a model
    /// address, or the earlier entry its model field names.</summary>
    public static Dictionary<int, int> EnemyGearModels(byte[] roster)
    {
        // Byte 0 is the entry count, 1 to 8; 12-byte entries start at 8: control address, model
        // address, then a byte that is zero for sprite entries.
        if (roster.Length < 8 || roster[0] < 1 || roster[0] > 8 || 8 + roster[0] * 12 > roster.Length)
            throw new InvalidDataException("Enemy roster header is invalid.");
        var model = new Dictionary<int, int>();
        bool shared = false;
        for (int i = 0; i < roster[0]; i++)
        {
            int control = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(8 + i * 12));
            int address = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(12 + i * 12));
            if (roster[16 + i * 12] == 0)
            {
                // Once a shared entry has appeared, no later entry may load a model of its own.
                if (shared && address >= 8)
                    throw new InvalidDataException($"Enemy roster entry {i} follows a shared Gear entry and is never loaded.");
                continue;                                   // a sprite entry loads no model
            }
            // A model address of 8 or more is an offset in the roster; a smaller value is the
            // index of an earlier entry whose model is shared.
            if (address >= 8)
            {
                if (shared)
                    throw new InvalidDataException($"Enemy roster entry {i} follows a shared Gear entry and is never loaded.");
                // The animation must lie after the entry table and before the model, and the model
                // inside the roster.
                if (8 + roster[0] * 12 > control || control >= address || address >= roster.Length)
                    throw new InvalidDataException($"Enemy roster entry {i} has control {control:#x} and model {address:#x} outside its roster.");
                model[i] = i;
                continue;
            }
            // Sharing reaches one level only: the named entry must own its model.
            if (!model.TryGetValue(address, out int owner) || owner != address)
                throw new InvalidDataException($"Shared enemy Gear entry {i} names entry {address}, which loads no model.");
            model[i] = address;
            shared = true;
        }
        return model;
    }

    /// <summary>Each type slot's texture place (column, row, colour mode, CLUT) for the Gear entry that owns it;
    /// sprite entries move the top row down by their picture's height.</summary>
    public static Dictionary<int, (int X, int Y, int ColourMode, int Clut)> EnemyTexturePlaces(byte[] roster, Func<int, int> type)
    {
        if (roster.Length < 8 || 8 + roster[0] * 12 > roster.Length)
            throw new InvalidDataException("Enemy roster header is invalid.");
        int entries = roster[0];
        // Starting column is roster byte 1 times 64 plus 320, so 2 gives 448.
        int top = roster[1] * 64 + 320;
        var places = new Dictionary<int, (int X, int Y, int ColourMode, int Clut)>();
        var primaries = new int[11];               // the entry behind each type index 3..10
        for (int i = 3; i < 11; i++) primaries[i] = type(i);
        for (int i = 0; i < entries; i++)
        {
            int address = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(12 + i * 12));
            if (roster[16 + i * 12] == 0)
            {
                // sprite entry: its picture's first word moves the top row.
                if ((uint)address < 8) continue;
                if (address + 4 > roster.Length)
                    throw new InvalidDataException($"Enemy roster sprite entry {i}'s picture at {address:#x} lies outside the roster (80022a00).");
                // A sprite's first word moves the column on in 64-column units; past 704 it wraps
                // to 0.
                top += BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(address)) << 6;
                if (top > 704) top = 0;
                continue;
            }
            // Shared Gear entries also end the scan here; their type indices were already handed
            // to their earlier owner.
            if ((uint)address < 8) break;                   // terminator
            // Later entries that share this entry's model hand their type indices to it.
            for (int j = i + 1; j < entries; j++)
                if (roster[16 + j * 12] != 0 && BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(12 + j * 12)) == i)
                    for (int k = 3; k < 11; k++) if (primaries[k] == j) primaries[k] = i;
            // Each model-loading entry takes one 64-column band at the current column.
            int x = (short)top, slot = 0;
            top += 64;
            for (int k = 3; k < 11; k++)
                if (primaries[k] < 8 && primaries[k] == i) places[k] = (x, 256, 0, (short)(k - slot++ + 448));
        }
        return places;
    }

    /// <summary>Enemy set file set*2+1: the entry's model lies at its model address, its animation at its control address.</summary>
    public static GearRigData EnemyGear(BramezoDisc disc, int set, int entry)
    {
        byte[] roster = disc.DirectoryFile(EnemyDirectory, set * 2 + 1);
        int control = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(8 + entry * 12));
        int address = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(12 + entry * 12));
        // Both slices run to the roster's end.
        return Load(entry, roster[address..], roster[control..]);
    }
}

/// <summary>Every glyph of the main menu's image bundle, uploaded in their source arrangement.</summary>
public sealed class MenuBundleGlyphs
{
    public required Dictionary<string, RgbaImage> Textures { get; init; }
    public required InterfaceQuad[][] Glyphs { get; init; }
    /// <summary>The rebuilt picture container the glyphs are drawn from, and the bundle's raw parts.</summary>
    public required byte[] Container { get; init; }
    public required byte[][] Parts { get; init; }

    /// <summary>The main menu's bundle: its 33 pictures and the bundle's first part rebuilt into one container, then its glyphs.</summary>
    public static MenuBundleGlyphs Load(BramezoDisc disc, string prefix)
    {
        var slice = ResourceContainer.Split(disc.DirectoryFile(16, -1));
        var table = BramezoDisc.Unpack(slice[0]);
        var rawImages = BramezoDisc.Unpack(slice[1]);
        var extra = BramezoDisc.Unpack(slice[2]);
        if (BinaryPrimitives.ReadUInt32LittleEndian(extra) != 0x181)
            throw new InvalidDataException("Unverified original menu glyph table.");
        var pictures = ResourceContainer.Split(rawImages);
        if (pictures.Length != 33)
            throw new InvalidDataException($"The menu image bundle holds {pictures.Length} TIMs, not 33.");
        // The glyph table goes in as a 34th entry after the pictures.
        pictures = pictures.Append(table).ToArray();
        var chunk = new List<byte>(BitConverter.GetBytes(pictures.Length));
        // Container layout: entry count, one offset per entry from the container's start, then the
        // entries back to back; 34 entries put the first at 4 + 136 = 140.
        int offset = 4 + 4 * pictures.Length;
        foreach (var picture in pictures) { chunk.AddRange(BitConverter.GetBytes(offset)); offset += picture.Length; }
        foreach (var picture in pictures) chunk.AddRange(picture);
        var menuData = chunk.ToArray();
        (var textures, var glyphs) = BattleInterfaceSource.Glyphs(extra, menuData, prefix);
        return new()
        {
            Textures = textures, Glyphs = glyphs, Container = menuData, Parts = slice,
        };
    }

    /// <summary>One glyph, stitched from its polygons (several for wide view names): pixels and top-left origin.</summary>
    public (RgbaImage Picture, int X, int Y) Picture(int id)
    {
        // The unsigned compare also rejects negative ids; null or empty polygon lists are refused.
        if ((uint)id >= Glyphs.Length || Glyphs[id] is not { Length: > 0 } quads)
            throw new InvalidDataException($"Menu glyph {id:#x} has no polygon.");
        // The bounding box spans every polygon, including those without a texture.
        int left = quads.Min(q => q.X), top = quads.Min(q => q.Y),
            right = quads.Max(q => q.X + q.Width), bottom = quads.Max(q => q.Y + q.Height);
        var picture = new RgbaImage(right - left, bottom - top);
        foreach (var quad in quads)
        {
            if (quad.Texture is null) continue;
            var source = Textures[quad.Texture];
            for (int y = 0; y < quad.Height; y++) for (int x = 0; x < quad.Width; x++)
            {
                // Flipping mirrors the read within the quad; every quad reads its texture from the
                // top-left corner, 4 bytes per pixel.
                int sourceX = quad.FlipX ? quad.Width - 1 - x : x, sourceY = quad.FlipY ? quad.Height - 1 - y : y, from = (sourceY * source.Width + sourceX) * 4, to = ((quad.Y - top + y) * picture.Width + quad.X - left + x) * 4;
                // Transparent source pixels are skipped so overlapping polygons do not erase each
                // other; opaque pixels from later polygons win.
                if (source.Pixels[from + 3] != 0) Array.Copy(source.Pixels, from, picture.Pixels, to, 4);
            }
        }
        return (picture, left, top);
    }
}
