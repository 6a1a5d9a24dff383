/*
 * Reads an enemy AI file as eight little-endian 16-bit type offsets, each leading to four program
 * offsets relative to that table, and turns a type and program into a start position or -1.
 */
namespace Bramezo.Combat;

using System.Buffers.Binary;

public sealed class EnemyAiScript(ReadOnlyMemory<byte> file) {
    /// <summary>
    /// Sixteen bytes is the eight-entry type header, so shorter input is rejected at construction.
    /// </summary>
    public ReadOnlyMemory<byte> File { get; } = file.Length >= 16 ? file : throw new ArgumentException("An enemy AI file is shorter than its type table.");
    public ReadOnlySpan<byte> Code => File.Span;

    public const int Types = 8;
    public const int Turn = 0;
    public const int Reaction = 2;
    public const int EndTurn = 3;

    public int Table(int type) {
        if ((uint)type >= Types) throw new ArgumentOutOfRangeException(nameof(type), "An enemy type is 0..7.");
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(Code[(type * 2)..]);
        // Requires the four program slots (8 bytes) to fit: in a 40-byte file, offset 32 is kept
        // while 33 gives -1.
        return offset + 8 <= Code.Length ? offset : -1;
    }

    public int Start(int type, int program) {
        if ((uint)program > EndTurn) throw new ArgumentOutOfRangeException(nameof(program));
        var table = Table(type);
        if (table < 0) return -1;
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(Code[(table + program * 2)..]);
        // 0xffff marks an absent program. Otherwise the offset is added to the table start, so a
        // table at 16 with offset 10 gives pc 26.
        if (offset == 0xffff) return -1;
        var pc = table + offset;
        return pc < Code.Length ? pc : -1;
    }

    public static int ProgramOf(BattleProgram phase) => phase switch {
        BattleProgram.Turn => Turn,
        BattleProgram.Reaction => Reaction,
        BattleProgram.EndTurn => EndTurn,
        _ => throw new ArgumentOutOfRangeException(nameof(phase), "Enemy programs are turn, reaction and end of turn."),
    };
}
