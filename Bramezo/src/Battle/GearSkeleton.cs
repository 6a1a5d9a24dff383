using System.Buffers.Binary;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo.Battle;

/// <summary>
/// A Gear's skeleton: one 124-byte record per model link, after record 0, the character
/// cluster.
/// </summary>
/// <remarks>
/// Offsets inside a record: +4 and +5 flags, +7 set for every link, +8 the model number,
/// +a the record index (record 0's: the record count), +4c the scale (4096 per axis),
/// +54 the rotation, +5c the translation.
/// </remarks>
public sealed class GearSkeleton
{
    /// <summary>The record's size.</summary>
    public const int RecordSize = 124;

    // The base pose's offsets.
    public const int Rotation = 84, Translation = 92, Scale = 76;

    public readonly byte[] Records;

    /// <summary>The parent of each record (-1 above the root and above the character cluster).</summary>
    public readonly int[] Parents;

    /// <summary>The track of each record and animation channel.</summary>
    public readonly GearTrack[,] Tracks;

    /// <summary>The rig the skeleton was built from.</summary>
    public GearRigData? Rig;

    /// <summary>
    /// A record per model link: record 0 is the character cluster, record n therefore is the
    /// rig's link n-1.
    /// </summary>
    public GearSkeleton(int count)
    {
        if (count is < 1 or > 65535)
        {
            throw new GearProgramException($"A Gear skeleton of {count} records (+0a is a u16).");
        }
        Records = new byte[count * RecordSize];
        Parents = new int[count];
        Tracks = new GearTrack[count, 3];
        Array.Fill(Parents, -1);
        Set16(0, 0xa, count);
        for (int record = 0; record < count; record++)
        {
            for (int component = 0; component < 3; component++)
            {
                Set16(record, Scale + component * 2, 0x1000);
            }
        }
    }

    /// <summary>
    /// The record per model link, each carrying its base pose: its parent, its rotation and
    /// translation, +4 and +5 set to 1, its index at +a and the link's model number at +8.
    /// </summary>
    public static GearSkeleton FromRig(GearRigData rig)
    {
        GearSkeleton skeleton = new(rig.Bones.Length + 1) { Rig = rig };
        RigPoseSample pose = rig.BasePose();
        for (int index = 0; index < rig.Bones.Length; index++)
        {
            int record = index + 1;
            skeleton.Parents[record] = rig.Bones[index].Parent >= 0 ? rig.Bones[index].Parent + 1 : -1;
            for (int component = 0; component < 3; component++)
            {
                skeleton.Set16(record, Rotation + component * 2, pose.Rotations[index, component]);
                skeleton.Set32(record, Translation + component * 4, pose.Translations[index, component]);
            }
            skeleton.Set8(record, 4, 1);
            skeleton.Set8(record, 5, 1);
            skeleton.Set16(record, 10, record);
            skeleton.Set16(record, 8, rig.Bones[index].Model & 0xffff);
        }
        for (int record = 1; record < skeleton.Count; record++)
        {
            skeleton.Set8(record, 7, 1);
        }
        skeleton.Set16(0, 8, 0xffff);
        return skeleton;
    }

    /// <summary>The controller's record count (+0a).</summary>
    public int Count => U16(0, 0xa);

    /// <summary>The record's track of an animation channel (one of the three).</summary>
    public GearTrack Track(int record, int channel)
    {
        At(record, 0);
        return Tracks[record, channel];
    }

    int At(int record, int offset)
    {
        if ((uint)record >= (uint)Parents.Length)
        {
            throw new GearProgramException($"Gear skeleton record {record} is outside its {Parents.Length} records.");
        }
        return record * RecordSize + offset;
    }

    public byte U8(int record, int at) => Records[At(record, at)];

    public ushort U16(int record, int at) => BramezoBinary.U16(Records, At(record, at));

    public short S16(int record, int at) => BramezoBinary.S16(Records, At(record, at));

    public int S32(int record, int at) => BramezoBinary.S32(Records, At(record, at));

    public void Set8(int record, int at, int value) => BramezoBinary.Set8(Records, At(record, at), value);

    public void Set16(int record, int at, int value) => BramezoBinary.Set16(Records, At(record, at), value);

    public void Set32(int record, int at, int value) => BramezoBinary.Set32(Records, At(record, at), value);

    /// <summary>
    /// A record's 3x3 fixed-point rotation (nine S16 from <paramref name="at"/>) and its
    /// translation (three S32 from <paramref name="at"/> + 20).
    /// </summary>
    public BattlingMatrix Matrix(int record, int at) => new()
    {
        M00 = S16(record, at), M01 = S16(record, at + 2), M02 = S16(record, at + 4),
        M10 = S16(record, at + 6), M11 = S16(record, at + 8), M12 = S16(record, at + 10),
        M20 = S16(record, at + 12), M21 = S16(record, at + 14), M22 = S16(record, at + 16),
        Tx = S32(record, at + 20), Ty = S32(record, at + 24), Tz = S32(record, at + 28),
    };

    public void SetMatrix(int record, int at, in BattlingMatrix m)
    {
        Set16(record, at, m.M00); Set16(record, at + 2, m.M01); Set16(record, at + 4, m.M02);
        Set16(record, at + 6, m.M10); Set16(record, at + 8, m.M11); Set16(record, at + 10, m.M12);
        Set16(record, at + 12, m.M20); Set16(record, at + 14, m.M21); Set16(record, at + 16, m.M22);
        Set32(record, at + 20, m.Tx); Set32(record, at + 24, m.Ty); Set32(record, at + 28, m.Tz);
    }
}

/// <summary>
/// One 20-byte animation track record, with the byte stream it reads.
/// </summary>
/// <remarks>
/// +00 in use, +01 the repeat count, +02 the mode (its low nibble the kind), +03 the group,
/// +10 the elapsed time, +12 the ticks.
/// </remarks>
public sealed class GearTrack
{
    public const int RecordSize = 20;

    public int Index;
    public readonly byte[] Record = new byte[RecordSize];
    public byte[] Data = Array.Empty<byte>();
    public int DataStart;
    public int DataCursor;

    /// <summary>Whether the record is in use (+00).</summary>
    public bool InUse { get => Record[0] != 0; set => Record[0] = (byte)(value ? 1 : 0); }

    public int Repeat { get => Record[1]; set => Record[1] = (byte)value; }

    public int Mode { get => Record[2]; set => Record[2] = (byte)value; }

    public int Kind => Record[2] & 0x0f;

    /// <summary>
    /// The track's group (+03).
    /// </summary>
    public int Group { get => Record[3]; set => Record[3] = (byte)value; }

    public int Elapsed { get => S16(16); set => Set16(16, value); }

    public int Ticks { get => S16(18); set => Set16(18, value); }

    public byte U8(int at) => Record[at];

    public short S16(int at) => BramezoBinary.S16(Record, at);

    public ushort U16(int at) => BramezoBinary.U16(Record, at);

    public int S32(int at) => BramezoBinary.S32(Record, at);

    public void Set8(int at, int value) => BramezoBinary.Set8(Record, at, value);

    public void Set16(int at, int value) => BramezoBinary.Set16(Record, at, value);

    public void Set32(int at, int value) => BramezoBinary.Set32(Record, at, value);

    /// <summary>
    /// Binds a byte stream and puts the cursor at <paramref name="offset"/>.
    /// </summary>
    public void Stream(byte[] data, int offset)
    {
        Data = data;
        DataStart = DataCursor = offset;
    }

    /// <summary>
    /// Reads one signed byte at the cursor and advances it.
    /// </summary>
    public int StreamS8()
    {
        Check(1);
        return unchecked((sbyte)Data[DataCursor++]);
    }

    public int StreamU8()
    {
        Check(1);
        return Data[DataCursor++];
    }

    public int StreamU16()
    {
        Check(2);
        int value = Data[DataCursor] | (Data[DataCursor + 1] << 8);
        DataCursor += 2;
        return value;
    }

    void Check(int bytes)
    {
        if (DataCursor < 0 || DataCursor + bytes > Data.Length)
        {
            throw new GearProgramException($"Gear track {Index} (kind {Kind}) reads its stream at 0x{DataCursor:x}, outside its {Data.Length}-byte pose.");
        }
    }
}

/// <summary>
/// A pool of tracks with a hint at the first free one.
/// </summary>
public sealed class GearTrackPool
{
    public readonly GearTrack[] Tracks;

    /// <summary>The free-index hint.</summary>
    public int Hint;

    public GearTrackPool(int count)
    {
        if (count is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(count), $"A Gear track pool of {count} records.");
        }
        Tracks = new GearTrack[count];
        for (int index = 0; index < count; index++)
        {
            Tracks[index] = new GearTrack { Index = index };
        }
    }

    /// <summary>Frees every track.</summary>
    public void Clear()
    {
        Hint = 0;
        foreach (GearTrack track in Tracks)
        {
            track.InUse = false;
        }
    }

    /// <summary>Takes the track at the hint, or none.</summary>
    public GearTrack? Allocate()
    {
        if (Hint >= Tracks.Length)
        {
            // The hint stays past the end once the pool is exhausted.
            return null;
        }
        GearTrack track = Tracks[Hint];
        if (track.InUse)
        {
            return null;
        }
        Hint++;
        while (Hint < Tracks.Length && Tracks[Hint].InUse)
        {
            Hint++;
        }
        return track;
    }

    /// <summary>Frees a track; the hint moves back to it.</summary>
    public void Free(GearTrack track)
    {
        if (track.Index < Hint)
        {
            Hint = track.Index;
        }
        track.InUse = false;
    }
}
