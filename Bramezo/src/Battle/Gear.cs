using System;
using System.Buffers.Binary;
using System.IO;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>
/// A gear's animation bundle: a file of directory 2ah chosen through the
/// battle overlay's index table, split into its parts, part 0 holding the
/// pose table and the animation programs.
/// </summary>
public sealed class GearBundle
{
    public const int Directory = 0x2A;
    public const uint IndexTable = 0x800C3530;
    public bool Prepared;
    public bool SoundsRegistered;
    public required int File { get; init; }
    public required byte[][] Parts { get; init; }
    public required byte[][] Animation { get; init; }

    /// <summary>
    /// Part 1 is split again on every read. The result is empty when part 1 is missing or under 4
    /// bytes.
    /// </summary>
    public byte[][] Drawing =>
        Parts.Length <= 1 || Parts[1].Length < 4
            ? Array.Empty<byte[]>()
            : ResourceContainer.Split(Parts[1], 0, 0xFF, true);

    public static GearBundle Load(BramezoDisc disc, byte[] overlay, int index, int argument)
    {
        // The index is taken as signed 16-bit. 0x53A40 is the overlay offset of the table at
        // 800c3530.
        int at = 0x53A40 + (short)index;
        if (at < 0 || at >= overlay.Length) throw new GearProgramException($"Gear 04: bundle index {index} reads 800c3530+{index} outside the battle overlay.");
        // Only the argument's low byte is added: table byte 5 with argument 0x103 gives file 8.
        int file = overlay[at] + (argument & 0xFF);
        byte[] data;
        byte[][] parts;
        try
        {
            // The directory read counts from file 2, so file 8 is read as entry 6.
            data = disc.DirectoryFile(Directory, file - 2);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            throw new GearProgramException($"Gear 04: bundle file {file} of directory 2ah: {e.Message}");
        }
        try
        {
            parts = ResourceContainer.Split(data, 1, 0xFF, true);
        }
        catch (InvalidDataException e)
        {
            throw new GearProgramException($"Gear 04: bundle file {file} of directory 2ah (index {index}, argument {argument}, {data.Length} bytes, head {Convert.ToHexString(data, 0, Math.Min(16, data.Length))}): {e.Message}");
        }
        // Part 0 feeds the pose and program tables. Load requires two parts even though Drawing
        // tolerates a missing part 1.
        if (parts.Length < 2 || parts[0].Length < 8) throw new GearProgramException($"Gear 04: bundle file {file} has {parts.Length} parts; part 0 (the animation table) is missing.");
        return new GearBundle { File = file, Parts = parts, Animation = ResourceContainer.Split(parts[0], 1, 0xFF, true) };
    }

    public byte[] Pose(int pose)
    {
        // Poses may be read only once Prepared has been set.
        if (!Prepared) throw new GearProgramException($"Gear bundle {File}: pose {pose:x2} before 05 prepared it (+18 is 0).");
        // Pose ids start at 0x40: pose 0x40 is entry 0 of the table in animation part 0.
        byte[]? data = Animation[0].Length >= 4 ? ResourceContainer.At(Animation[0], pose - 0x40, true) : null;
        if (data == null || data.Length <= 0) throw new GearProgramException($"Gear bundle {File} has no pose {pose:x2}.");
        return data;
    }

    public byte[]? Program(int animation)
    {
        // Program 0x50 is entry 1. Entry 0, which would be 0x4F, holds the pose table and is never
        // returned. Out-of-range and empty entries give null.
        int entry = animation - 0x4F;
        if ((uint)entry >= (uint)Animation.Length || entry <= 0 || Animation[entry].Length == 0) return null;
        return Animation[entry];
    }
}

/// <summary>
/// One gear slot: its 272-byte record and the state of the animation
/// program it runs.
/// </summary>
public sealed class GearController
{
    public required GearSkeleton Skeleton { get; init; }
    public const int RecordSize = 0x110;

    public byte[]? TimelineData;
    public readonly byte[] Record = new byte[RecordSize];

    public Func<int, byte[]?> Programs = _ => null;
    public byte[] Program = Array.Empty<byte>();
    public int Cursor = -1;
    public int ConditionResume = -1, TimerResume = -1, LandingResume = -1, CallReturn = -1, TimelineStart = -1;
    public GearEmitter[] Emitters = Array.Empty<GearEmitter>();
    public GearScreenSlot[] ScreenSlots = Array.Empty<GearScreenSlot>();
    /// <summary>Diagnostic identity, used in error messages.</summary>
    public string Name = "";
    /// <summary>Active program id, or -1 while none runs.</summary>
    public int Animation = -1;

    public byte U8(int at) => Record[at];
    public sbyte S8(int at) => (sbyte)Record[at];
    public ushort U16(int at) => BramezoBinary.U16(Record, at);
    public short S16(int at) => BramezoBinary.S16(Record, at);
    public int S32(int at) => BramezoBinary.S32(Record, at);
    public void Set8(int at, int value) => BramezoBinary.Set8(Record, at, value);
    public void Set16(int at, int value) => BramezoBinary.Set16(Record, at, value);
    public void Set32(int at, int value) => BramezoBinary.Set32(Record, at, value);

    /// <summary>+32: which of the eight slots this record is.</summary>
    public int Slot { get => Record[32]; set => Record[32] = (byte)value; }

    /// <summary>+28: the motion scale, the rig's scale times the arena's (see Configure).</summary>
    public int MotionScale { get => S16(28); set => Set16(28, value); }

    /// <summary>+60: the motion's active group, 0xFFFF when none.</summary>
    public int Group { get => U16(60); set => Set16(60, value); }

    public void Initialize()
    {
        // 0xFFFF marks no active group.
        Set16(60, 0xFFFF);
        Set8(92, 0xFF);
        Set8(57, 107);
        Set8(43, 0);
        Set16(152, -1);
        Set16(88, 0);
        Set8(53, 0);
        Set8(55, 0);
        Set8(56, 0);
        Set16(58, -1);
        for (int i = 0x70; i <= 0x8C; i += 2) Set16(i, 0);
        Set16(142, 1);
        Set8(54, 0);
        Set16(30, -1);
        // Emitters, ScreenSlots and Program keep their values. Only the record fields, Bundle and
        // Cursor are reset.
        Bundle = null;
        Cursor = -1;
    }
    public object? Bundle;

    /// <summary>
    /// Reads the rig configuration record: the halves at +2/+4/+6 into
    /// 36/38/40, byte +10 into 42, the flags at +12 into 74, the scale at +8
    /// times the arena scale, and the emitter and screen slot counts at +14
    /// and +16.
    /// </summary>
    public void Configure(byte[] config, int arenaScale = 0x1000)
    {
        // Every read stays below +18, the last being the screen slot count at +16.
        if (config.Length < 18) throw new GearProgramException($"Gear {Name}: the rig configuration record has {config.Length} bytes; 800a8d80 reads up to +11.");
        Set16(36, BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(2)));
        Set16(38, BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(4)));
        Set16(40, BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(6)));
        Set8(42, config[10]);
        Set16(74, BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(12)));
        // An arena scale of 0x1000 keeps the rig scale. A rig scale of 0x800 with an arena scale
        // of 0x1800 gives 0xC00.
        MotionScale = (short)(BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(8))
            * (short)arenaScale >> 12);
        // The counts are also stored in the record, and they size fresh slot arrays, so
        // reconfiguring drops every earlier emitter and screen slot.
        Set8(268, config[14]);
        Set8(270, config[16]);
        Emitters = new GearEmitter[config[14]];
        for (int i = 0; i < Emitters.Length; i++) Emitters[i] = new GearEmitter();
        ScreenSlots = new GearScreenSlot[config[16]];
        for (int i = 0; i < ScreenSlots.Length; i++) ScreenSlots[i] = new GearScreenSlot();
    }

    /// <summary>The record's +36 scaled by the motion scale and the limb's world scale.</summary>
    public int Height() => S16(36) * (MotionScale * Skeleton.S16(0, 78) >> 12) >> 12;
    public int Radius()
    {
        // Flag 8 at +74 selects +38 scaled by the limb's +76. Otherwise +40 is scaled by the
        // limb's +80.
        bool collision = (U16(74) & 8) != 0;
        short value = S16(collision ? 38: 40);
        int scale = Skeleton.S16(0, 76 + (collision ? 0 : 4));
        return value * (MotionScale * scale >> 12) >> 12;
    }
}

/// <summary>
/// One emitter slot attached to a bone: start and end positions, a colour
/// and its per-frame step over the lifetime.
/// </summary>
public sealed class GearEmitter
{
    public int Bone = -1;
    public bool Active => Bone >= 0;
    public int Mode;
    public int Semitransparent;
    public int Interval;
    public int Lifetime;
    public void Stop() => Bone = -1;

    public readonly int[] Start = new int[3];
    public readonly int[] End = new int[3];
    public readonly int[] Colour = new int[3];
    public readonly int[] Step = new int[3];

    /// <summary>
    /// The record layout from at is: +6 interval, +7 lifetime, +8..10 start colour, +11..13 end
    /// colour, +14 and +20 start and end as signed little-endian halves, and +26 semitransparency.
    /// </summary>
    public void Set(int bone, int mode, byte[] d, int at)
    {
        // The bone is sign-extended from 16 bits, so 0xFFFF leaves the emitter inactive.
        Bone = (short)bone;
        Mode = mode;
        Semitransparent = d[at + 26];
        // The interval is capped at 7.
        Interval = d[at + 6] < 7 ? d[at + 6] : 7;
        Lifetime = d[at + 7];
        for (int k = 0; k < 3; k++)
        {
            Start[k] = (short)(d[at + 14 + k * 2] | (d[at + 15 + k * 2] << 8));
            End[k] = (short)(d[at + 20 + k * 2] | (d[at + 21 + k * 2] << 8));
            // Colour channels are scaled by 64, so 0xFF becomes 0x3FC0.
            Colour[k] = d[at + 8 + k] << 6;
            if (Lifetime == 0) throw new GearProgramException("Gear emitter (800a32d8): a lifetime of 0 divides by zero (break 7).");
            // The step is the start colour minus the end colour, divided by the lifetime. Fading
            // 0xFF to 0 over 0x40 frames gives 0xFF per frame, and the step stays positive while
            // the colour falls.
            Step[k] = ((short)Colour[k] - (d[at + 11 + k] << 6)) / (short)Lifetime;
        }
    }
}

/// <summary>One screen slot of a gear record.</summary>
public sealed class GearScreenSlot
{
    public bool Active;
    public int Source = -1;
    public int[] Arguments = Array.Empty<int>();
    public int Mode, Flags;
    public int Curve;
    public bool Coloured;
}
