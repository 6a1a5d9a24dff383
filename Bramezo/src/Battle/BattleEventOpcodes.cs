/*
 * Maps each battle event opcode byte to its descriptor row, and parses the container around the
 * event bytecode. BattleEventOpcodes turns the Generated rows into an array indexed by code the
 * first time Table is read, then serves lookups through Find and All. Bytes forwards a slice of
 * the code to BramezoBinary.HexBytes. BattleEventProgram checks the header, reads the actor count,
 * and splits the per-actor entry table from the bytecode that follows it. BattleEventException
 * carries the pc, opcode and operand text of the instruction being reported.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Bramezo.Battle;

// Battle .xbe opcodes are fixed wrappers. The committed table holds what the central
// loop needs for each opcode: wrapper, executor, stride and flow. Opcodes whose stream
// contract is still unresolved carry a zero length and an unknown flow.
public sealed record BattleEventOpcode(
    int Code,
    uint Thunk,
    uint Function,
    int Length,
    BattleEventFlow Flow,
    int TargetOffset)
{
    /// <summary>
    /// Two-digit lowercase hex of the code, so code 10 gives "0a"; Build uses it in its duplicate
    /// message.
    /// </summary>
    public string Name => $"{Code:x2}";
}

/// <summary>
/// Keeps the instruction position, opcode and operand text next to the message, so a handler can
/// tell where in the stream the error arose.
/// </summary>
public sealed class BattleEventException : Exception
{
    public BattleEventException( string message, int pc, int code, string operands ) : base( message )
    {
        Pc = pc;
        Code = code;
        Operands = operands;
    }

    public int Pc { get; }
    public int Code { get; }
    public string Operands { get; }
}

public static class BattleEventOpcodes
{
    /// <summary>
    /// Size of the lookup array; it equals the 76 rows 0x00 through 0x4b in Generated, so every
    /// code in range has a row.
    /// </summary>
    public const int Count = 76;

    static BattleEventOpcode[]? _table;
    /// <summary>
    /// Built on the first read and cached. Generated is declared below but is a static readonly
    /// field, so type initialization has already filled it before Build can run.
    /// </summary>
    static BattleEventOpcode[] Table => _table ??= Build();

    static BattleEventOpcode[] Build()
    {
        var rows = new BattleEventOpcode[Count];
        // Each row goes to the index equal to its Code; a Code of Count or more would throw from
        // the array indexer rather than be skipped.
        foreach (var row in Generated)
        {
            // Two rows with the same Code stop the build instead of letting the later row replace
            // the earlier one.
            if (rows[row.Code] is not null) throw new InvalidOperationException($"Duplicate battle event opcode {row.Name}.");
            rows[row.Code] = row;
        }
        return rows;
    }

    /// <summary>
    /// Yields rows in ascending code order and skips any empty slot.
    /// </summary>
    public static IEnumerable<BattleEventOpcode> All { get { foreach (var row in Table) if (row is not null) yield return row; } }
    /// <summary>
    /// Negative codes and codes of 76 or more give null instead of throwing, so callers must check
    /// for null before reading Length or Flow.
    /// </summary>
    public static BattleEventOpcode? Find(int code) => code < 0 || code >= Count ? null : Table[code];
    public static string Bytes(ReadOnlySpan<byte> code, int pc, int count) => BramezoBinary.HexBytes(code, pc, count);

    /// <summary>
    /// TargetOffset is -1 except on the Jump and Branch rows, where it lies inside the instruction:
    /// offset 1 of 3 bytes for 0x01, offset 6 of 8 bytes for 0x02. Only 0x00 has Stop.
    /// </summary>
    static readonly BattleEventOpcode[] Generated =
    [
        new(0x00,0x801e8878u,0x801e5c1cu,1,BattleEventFlow.Stop,-1),
        new(0x01,0x801e888cu,0x801e5ce4u,3,BattleEventFlow.Jump,1),
        new(0x02,0x801e88b0u,0x801e5d24u,8,BattleEventFlow.Branch,6),
        new(0x03,0x801e88d4u,0x801e5dccu,3,BattleEventFlow.Next,-1),
        new(0x04,0x801e88f8u,0x801e5ef8u,3,BattleEventFlow.Next,-1),
        new(0x05,0x801e891cu,0x801e5f8cu,3,BattleEventFlow.Next,-1),
        new(0x06,0x801e8940u,0x801e6084u,6,BattleEventFlow.Next,-1),
        new(0x07,0x801e8964u,0x801e60e8u,3,BattleEventFlow.Next,-1),
        new(0x08,0x801e8988u,0x801e6118u,3,BattleEventFlow.Next,-1),
        new(0x09,0x801e89acu,0x801e6144u,0,BattleEventFlow.Unknown,-1),
        new(0x0a,0x801e89d0u,0x801e61b4u,0,BattleEventFlow.Unknown,-1),
        new(0x0b,0x801e89f4u,0x801e6224u,0,BattleEventFlow.Unknown,-1),
        new(0x0c,0x801e8a18u,0x801e6294u,0,BattleEventFlow.Unknown,-1),
        new(0x0d,0x801e8a3cu,0x801e6304u,3,BattleEventFlow.Next,-1),
        new(0x0e,0x801e8a60u,0x801e633cu,3,BattleEventFlow.Next,-1),
        new(0x0f,0x801e8a84u,0x801e6374u,0,BattleEventFlow.Unknown,-1),
        new(0x10,0x801e8aa8u,0x801e63e4u,0,BattleEventFlow.Unknown,-1),
        new(0x11,0x801e8accu,0x801e6454u,0,BattleEventFlow.Unknown,-1),
        new(0x12,0x801e8af0u,0x801e64c4u,0,BattleEventFlow.Unknown,-1),
        new(0x13,0x801e8b14u,0x801e6534u,0,BattleEventFlow.Unknown,-1),
        new(0x14,0x801e8b38u,0x801e65a4u,0,BattleEventFlow.Unknown,-1),
        new(0x15,0x801e8b5cu,0x801e65fcu,0,BattleEventFlow.Unknown,-1),
        new(0x16,0x801e8b80u,0x801e6660u,0,BattleEventFlow.Unknown,-1),
        new(0x17,0x801e8ba4u,0x801e66d8u,0,BattleEventFlow.Unknown,-1),
        new(0x18,0x801e8bc8u,0x801e71d4u,4,BattleEventFlow.Next,-1),
        new(0x19,0x801e8becu,0x801e7230u,5,BattleEventFlow.Next,-1),
        new(0x1a,0x801e8c10u,0x801e7278u,11,BattleEventFlow.Next,-1),
        new(0x1b,0x801e8c34u,0x801e7314u,2,BattleEventFlow.Next,-1),
        new(0x1c,0x801e8c58u,0x801e7358u,1,BattleEventFlow.Next,-1),
        new(0x1d,0x801e8c7cu,0x801e736cu,1,BattleEventFlow.Next,-1),
        new(0x1e,0x801e8ca0u,0x801e7380u,3,BattleEventFlow.Next,-1),
        new(0x1f,0x801e8cc4u,0x801e73d4u,3,BattleEventFlow.Next,-1),
        new(0x20,0x801e8ce8u,0x801e746cu,1,BattleEventFlow.Next,-1),
        new(0x21,0x801e8d0cu,0x801e748cu,1,BattleEventFlow.Next,-1),
        new(0x22,0x801e8d30u,0x801e74a0u,1,BattleEventFlow.Next,-1),
        new(0x23,0x801e8d54u,0x801e74e0u,7,BattleEventFlow.Next,-1),
        new(0x24,0x801e8d78u,0x801e7700u,5,BattleEventFlow.Next,-1),
        new(0x25,0x801e8d9cu,0x801e775cu,1,BattleEventFlow.Next,-1),
        new(0x26,0x801e8dc0u,0x801e7770u,9,BattleEventFlow.Next,-1),
        new(0x27,0x801e8de4u,0x801e77e4u,9,BattleEventFlow.Next,-1),
        new(0x28,0x801e8e08u,0x801e786cu,6,BattleEventFlow.Next,-1),
        new(0x29,0x801e8e2cu,0x801e78a8u,9,BattleEventFlow.Next,-1),
        new(0x2a,0x801e8e50u,0x801e79e0u,5,BattleEventFlow.Next,-1),
        new(0x2b,0x801e8e74u,0x801e7b58u,3,BattleEventFlow.Next,-1),
        new(0x2c,0x801e8e98u,0x801e7c0cu,0,BattleEventFlow.Unknown,-1),
        new(0x2d,0x801e8ebcu,0x801e7e14u,0,BattleEventFlow.Unknown,-1),
        new(0x2e,0x801e8ee0u,0x801e7e5cu,0,BattleEventFlow.Unknown,-1),
        new(0x2f,0x801e8f04u,0x801e7ea4u,5,BattleEventFlow.Next,-1),
        new(0x30,0x801e8f28u,0x801e7f08u,0,BattleEventFlow.Unknown,-1),
        new(0x31,0x801e8f4cu,0x801e7f70u,9,BattleEventFlow.Next,-1),
        new(0x32,0x801e8f70u,0x801e8074u,0,BattleEventFlow.Unknown,-1),
        new(0x33,0x801e8f94u,0x801e807cu,0,BattleEventFlow.Unknown,-1),
        new(0x34,0x801e8fb8u,0x801e80e8u,0,BattleEventFlow.Unknown,-1),
        new(0x35,0x801e8fdcu,0x801e7914u,5,BattleEventFlow.Next,-1),
        new(0x36,0x801e9000u,0x801e7b08u,3,BattleEventFlow.Next,-1),
        new(0x37,0x801e9024u,0x801e74b8u,1,BattleEventFlow.Next,-1),
        new(0x38,0x801e9048u,0x801e75f0u,7,BattleEventFlow.Next,-1),
        new(0x39,0x801e906cu,0x801e80f0u,1,BattleEventFlow.Next,-1),
        new(0x3a,0x801e9090u,0x801e818cu,5,BattleEventFlow.Next,-1),
        new(0x3b,0x801e90b4u,0x801e81ecu,3,BattleEventFlow.Next,-1),
        new(0x3c,0x801e90d8u,0x801e823cu,3,BattleEventFlow.Next,-1),
        new(0x3d,0x801e90fcu,0x801e828cu,0,BattleEventFlow.Unknown,-1),
        new(0x3e,0x801e9120u,0x801e82dcu,9,BattleEventFlow.Next,-1),
        new(0x3f,0x801e9144u,0x801e83c0u,9,BattleEventFlow.Next,-1),
        new(0x40,0x801e9168u,0x801e7b2cu,3,BattleEventFlow.Next,-1),
        new(0x41,0x801e918cu,0x801e7ff4u,7,BattleEventFlow.Next,-1),
        new(0x42,0x801e91b0u,0x801e86d0u,1,BattleEventFlow.Next,-1),
        new(0x43,0x801e91d4u,0x801e86f4u,1,BattleEventFlow.Next,-1),
        new(0x44,0x801e91f8u,0x801e8718u,1,BattleEventFlow.Next,-1),
        new(0x45,0x801e921cu,0x801e84a4u,9,BattleEventFlow.Next,-1),
        new(0x46,0x801e9240u,0x801e8600u,7,BattleEventFlow.Next,-1),
        new(0x47,0x801e9264u,0x801e86acu,0,BattleEventFlow.Unknown,-1),
        new(0x48,0x801e9288u,0x801e8750u,5,BattleEventFlow.Next,-1),
        new(0x49,0x801e92acu,0x801e7424u,3,BattleEventFlow.Next,-1),
        new(0x4a,0x801e92d0u,0x801e7660u,1,BattleEventFlow.Next,-1),
        new(0x4b,0x801e92f4u,0x801e7684u,3,BattleEventFlow.Next,-1),
    ];
}

public sealed class BattleEventProgram
{
    /// <summary>
    /// The 32-bit little-endian actor count sits here, and its four bytes end exactly at
    /// EntryTable.
    /// </summary>
    public const int ActorCountOffset = 0x40;
    public const int EntryTable = 0x44;
    /// <summary>
    /// Each actor owns this many 16-bit entries, so one actor's block is 16 bytes.
    /// </summary>
    public const int Entries = 8;

    public BattleEventProgram(ReadOnlyMemory<byte> file)
    {
        // Requiring EntryTable bytes ensures the actor count at 0x40 can be read.
        if (file.Length < EntryTable) throw new ArgumentException("A battle event program is shorter than its header.");
        var actors = BinaryPrimitives.ReadInt32LittleEndian(file.Span[ActorCountOffset..]);
        // The 0 to 16 range keeps actors * 16 at 256 bytes or less, and rules out negative counts
        // that would move the slice below before the table. The length test ensures the whole
        // entry table is present.
        if (actors is < 0 or > 16 || file.Length < EntryTable + actors * Entries * 2)
            throw new ArgumentException($"Invalid battle event actor count {actors}.");
        File = file;
        ActorCount = actors;
        // Bytecode starts right after the table: 3 actors give 0x44 + 48 = 0x74, and zero actors
        // start it at 0x44. Slicing ReadOnlyMemory shares the buffer instead of copying it.
        Code = file[(EntryTable + actors * Entries * 2)..];
    }

    /// <summary>
    /// The whole buffer, header included; Entry reads its offsets from here rather than from Code.
    /// </summary>
    public ReadOnlyMemory<byte> File { get; }
    public ReadOnlyMemory<byte> Code { get; }
    public int ActorCount { get; }

    /// <summary>
    /// Reads the given entry of the given actor as an unsigned 16-bit value, so the result is 0 to
    /// 65535. For example, actor 1, entry 3 is at 0x44 + 16 + 6 = 0x5a.
    /// </summary>
    public int Entry(int actor, int entry)
        => BinaryPrimitives.ReadUInt16LittleEndian(File.Span[(EntryTable + actor * Entries * 2 + entry * 2)..]);
}
