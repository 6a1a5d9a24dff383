using System;
using System.Buffers.Binary;
using System.Collections.Generic;

using Bramezo.Disc;
namespace Bramezo.Battle;
/// <summary>
/// One sprite set's display origin and CLUT pages, shared by every task that links to it.
/// </summary>
public sealed class SpriteSetRecord
{
    /// <summary>+24 / +26 of the set's host variable.</summary>
    public (int X, int Y) Origin;

    /// <summary>+28 / +2a: the set's resident CLUT pages.</summary>
    public (int X, int Y) Clut;
}
/// <summary>
/// The engine's effect task: the 180-byte task record, whose fields the machine reads at
/// their real offsets (34 current frame, 8c local stack, 9e wait, a8 flags, ac speed), and
/// the host-side state the task carries beside it.
/// </summary>
public sealed class BattleEffectTask
{
    public BattleEffectTicker Ticker;

    /// <summary>
    /// Sprite-event successor named by UPicAnim_*_end. Engine-owned teardown/follow action,
    /// distinct from actor script FollowTask; callers only decide where the closure lives.
    /// </summary>
    public Action<BattleEffectTask> Follow;
    /// <summary>
    /// 0xb4 is the 180-byte record; every field offset below must fit inside it.
    /// </summary>
    public const int RecordSize = 0xb4;

    public readonly byte[] Record;

    /// <summary>The sprite window: 0..23 work tasks, 24 frame cycler, 25 watch timer, 26 stand-alone.</summary>
    public int Window;

    public Action<BattleEffectTask>? Cycle;
    public BattleEffectTask? Parent;
    public BattleEffectTask? Target;
    public long Serial;
    public int CallbackRadius;
    public bool Released;
    public bool KeepOnRelease;
    public bool Counted;

    /// <summary>+19c: instruction 22/24's count of concurrent effect tasks.</summary>
    public int CountWindow;

    public BattleModuleDrawing ModuleDrawing;

    /// <summary>The module file's sprite animation table, keyed by the packed part operand
    /// (8001c920): the data bytes and the routine file's adjustment, so trails can read the
    /// same animation without re-resolving the file.</summary>
    public Func<int, (byte[] Data, int Adjustment)>? Animations;

    /// <summary>The photo cell pass's two pixel banks: the event's primary set and the
    /// alternate the UPicAnim_*_alt commands read. <see cref="OnAlternate"/> selects.</summary>
    public SpriteBank? Primary;
    public SpriteBank? Alternate;
    public bool OnAlternate;

    /// <summary>+154: instruction 0b's 3-word connector.</summary>
    public SpriteBank? Attached;

    /// <summary>The task whose set record and frame set this task shares.</summary>
    public BattleEffectTask? SetRecordOf;

    /// <summary>+1c2: instruction 02's 64-byte subgroup table, made on first use.</summary>
    public byte[]? SubgroupTable;

    /// <summary>The parent file's sprite <i>model</i> image at the record's model offset.</summary>
    public byte[]? Model;

    public uint DrawRoutine;

    public SpriteModelKind ModelKind;

    /// <summary>The travel record: the movement state the travel handlers read and write.</summary>
    public byte[]? Travel;
    public long BuildOrder;
    public bool PartsBuilt;
    public long PartsRevision;
    public const int TravelSize = 32;

    /// <summary>Instruction 0c's four cell coordinates.</summary>
    public (int X, int Y)[]? Pages;

    /// <summary>+160: the live sound-set pointer.</summary>
    public object? SoundSet;

    /// <summary>
    /// The record starts zeroed; Initialize is not called here.
    /// </summary>
    public BattleEffectTask()
        : this(new byte[RecordSize])
    {
    }

    /// <summary>
    /// The array is kept, not copied, so the caller's writes to it show through. Longer arrays are
    /// accepted.
    /// </summary>
    public BattleEffectTask(byte[] record)
    {
        if (record.Length < RecordSize)
            throw new ArgumentException($"A sprite task record is {RecordSize:x} bytes; this one has {record.Length:x}.");

        Record = record;
    }

    public byte[] Code = Array.Empty<byte>();
    public int Cursor = -1;
    public int Header = -1;
    public int ViewTable = -1;
    public readonly List<BattleEffectTask> Children = [];
    public string Name = "";
    public int Callback = -1;
    public int AliasTable = -1;

    /// <summary>
    /// ObjectS16 and SetObject16 need at &lt;= 0x52 to leave room for both bytes.
    /// </summary>
    public readonly byte[] Object = new byte[0x54];

    public bool HasObject = true;

    public int ModelAt = -1;

    /// <summary>
    /// Both entries stay null until assigned.
    /// </summary>
    public readonly byte[][] PacketColours = new byte[2][];
    public readonly bool[] PacketLightsUnknown = new bool[2];

    /// <summary>The task's own set record (see <see cref="Place"/>).</summary>
    public SpriteSetRecord SetRecord = new();

    /// <summary>The shared task's frame set, or this task's primary or alternate bank.</summary>
    public SpriteBank? FrameSet => SetRecordOf is { } shared
        ? shared.FrameSet
        : OnAlternate ? Alternate : Primary;

    public short ObjectS16(int at) => BinaryPrimitives.ReadInt16LittleEndian(Object.AsSpan(at));

    /// <summary>
    /// Only the low 16 bits are stored: 0x12345 writes 0x2345.
    /// </summary>
    public void SetObject16(int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(Object.AsSpan(at), (short)value);

    /// <summary>The record's shared set (+d0's pointer), or the task's own.</summary>
    public SpriteSetRecord Place => SetRecordOf?.Place ?? SetRecord;

    /// <summary>+24/+26: the display origin; a task sharing another's set record may not write it.</summary>
    public (int X, int Y) SetOrigin
    {
        // Follows the SetRecordOf chain to its end; that chain must not form a cycle, or Place and
        // FrameSet recurse without end.
        get => Place.Origin;
        set
        {
            // A sharer would otherwise write its own unused SetRecord while Place keeps reading
            // the shared one.
            if (SetRecordOf is not null)
                throw new BattleEffectException($"Sprite task {Name} writes the picture origin of a set record it shares (+24 of {SetRecordOf.Name}).");

            SetRecord.Origin = value;
        }
    }

    /// <summary>The model header's part count (+40 bits 2..7).</summary>
    public int PartCount => ((int)U32(0x40) >> 2) & 0x3f;

    /// <summary>
    /// All travel accessors throw when Travel is null, instead of reading zeros.
    /// </summary>
    public int TravelS32(int at) => BramezoBinary.S32(TravelRecord, at);

    public ushort TravelU16(int at) => BramezoBinary.U16(TravelRecord, at);

    /// <summary>The 16-bit travel writes.</summary>
    public void SetTravel16(int at, int value) => BramezoBinary.Set16(TravelRecord, at, value);
    public void SetTravel32(int at, int value) => BramezoBinary.Set32(TravelRecord, at, value);

    public uint U32(int at) => BramezoBinary.U32(Record, at);

    public int S32(int at) => BramezoBinary.S32(Record, at);

    /// <summary>
    /// Created once; later calls return the same array.
    /// </summary>
    public byte[] MakeSubgroupTable() => SubgroupTable ??= new byte[64];

    private byte[] TravelRecord => Travel ?? throw new BattleEffectException($"Sprite task {Name}: +a8 bit 0 is set and a handler reads the travel record (+7c), which the task does not have.");

    /// <summary>+a8 bit 0: instruction 00's read-only standing query.</summary>
    public bool Travelling => (VmWord & 1u) != 0;

    /// <summary>+c of the travel record: the signal word.</summary>
    public int Signal
    {
        // Read unsigned, so 0..65535; the setter keeps only the low 16 bits.
        get => TravelU16(12);
        set => SetTravel16(12, value);
    }

    public byte U8(int at) => Record[at];

    /// <summary>
    /// unchecked keeps the wrap: 0xff reads as -1.
    /// </summary>
    public sbyte S8(int at) => unchecked((sbyte)Record[at]);

    public ushort U16(int at) => BramezoBinary.U16(Record, at);

    public short S16(int at) => BramezoBinary.S16(Record, at);

    public readonly byte[] Parts = new byte[0x600];

    public void Set8(int at, int value) => BramezoBinary.Set8(Record, at, value);

    public void Set16(int at, int value) => BramezoBinary.Set16(Record, at, value);

    public void Set32(int at, int value) => BramezoBinary.Set32(Record, at, value);

    public void Set32(int at, uint value) => BramezoBinary.Set32(Record, at, value);

    /// <summary>The slot: +a8 bits 30..31 under +ac bits 0..1.</summary>
    public int Slot
    {
        // A 4-bit value, 0..15: +a8 bits 30..31 = 2 and +ac bits 0..1 = 1 give 2 | 1 << 2 = 6.
        get => (int)(VmWord >> 30) | ((int)(SpeedWord & 3) << 2);
        set
        {
            // Only the low four bits of value are kept, and every other bit of both words is
            // preserved; 6 stores 2 in +a8 and 1 in +ac.
            VmWord = (VmWord & 0x3fffffff) | ((uint)(value & 3) << 30);
            SpeedWord = (SpeedWord & ~3u) | (uint)((value >> 2) & 3);
        }
    }

    /// <summary>+9e: the wait.</summary>
    public int Wait
    {
        // Signed, so a negative wait reads back negative.
        get => S16(0x9e);
        set => Set16(0x9e, value);
    }

    /// <summary>+34: the current frame.</summary>
    public int Frame
    {
        get => U16(0x34);
        set => Set16(0x34, value);
    }

    /// <summary>+a8: the task's flag word.</summary>
    public uint VmWord
    {
        get => U32(0xa8);
        set => Set32(0xa8, value);
    }

    /// <summary>+ac: the speed word.</summary>
    public uint SpeedWord
    {
        get => U32(0xac);
        set => Set32(0xac, value);
    }

    /// <summary>+ac bits 7..18.</summary>
    public int TimeFactor => (int)(SpeedWord >> 7) & 0xfff;

    /// <summary>+8c: the local stack pointer.</summary>
    public int LocalStack
    {
        // A signed byte, -128..127; writes keep the low 8 bits.
        get => S8(0x8c);
        set => Set8(0x8c, value);
    }

    /// <summary>+af: the animation.</summary>
    public int Animation
    {
        get => S8(0xaf);
        set => Set8(0xaf, value);
    }

    /// <summary>
    /// Touches only these three fields. 0x8000 gives TimeFactor (0x8000 &gt;&gt; 7) &amp; 0xfff =
    /// 0x100 and clears the high two Slot bits.
    /// </summary>
    public void Initialize()
    {
        Set8(0x2b, 0x2d);
        SpeedWord = 0x8000;
        LocalStack = 16;
    }
}
