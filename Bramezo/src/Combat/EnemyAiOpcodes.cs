/*
 * Builds a 256-slot lookup from an opcode byte to its EnemyAiOpcode description, filled from the
 * fixed Generated list, and reports interpreter failures through EnemyAiException. Table builds
 * the array on first use, and Find and All both read through it, so Generated is only walked while
 * the cached array is still null. Codes 1 to 116 are commands and 128 to 155 are clauses. Slots 0,
 * 117 to 127 and 156 to 255, which include both end markers, stay empty and look up as null.
 */
namespace Bramezo.Combat;

/// <summary>
/// Carries the program counter, opcode byte and operand text of a failing instruction alongside the
/// message; a null operand string is stored as empty, so Operands is never null.
/// </summary>
public sealed class EnemyAiException(string? message, int pc, int code, string? operands)
    : Exception(message) {
    public int Pc { get; } = pc;
    public int Code { get; } = code;
    public string Operands { get; } = operands ?? string.Empty;
}

public static class EnemyAiOpcodes {
    /// <summary>
    /// Cache filled by Table. It is null until the first lookup, and it stays null if Build throws,
    /// so each later lookup retries the build and throws the same duplicate error again.
    /// </summary>
    private static EnemyAiOpcode?[]? _table;
    /// <summary>
    /// Byte 0xfd (253) has no entry in Generated, so Find(End) returns null; the marker can only be
    /// recognised by comparing the byte against this constant.
    /// </summary>
    public const int End = 0xfd;
    /// <summary>
    /// Second end marker, 0xff (255), is likewise absent from the table, so Find returns null for
    /// it.
    /// </summary>
    public const int EndAlternate = 0xff;

    /// <summary>
    /// The ??= operator runs Build only while _table is null; once it is assigned, every access
    /// returns the same array.
    /// </summary>
    private static EnemyAiOpcode?[] Table => _table ??= Build();

    /// <summary>
    /// Places each Generated entry at the index equal to its Code, which gives constant-time lookup
    /// by opcode byte; an entry whose Code fell outside 0..255 would throw IndexOutOfRangeException
    /// here.
    /// </summary>
    private static EnemyAiOpcode?[] Build() {
        // Sized 256 so that every possible byte value has a slot, whether or not an opcode uses
        // it.
        var table = new EnemyAiOpcode?[256];
        foreach (var opcode in Generated) {
            // A second entry with the same Code would silently replace the first, so the build
            // fails instead and the message names the code in hex: a repeated 110 would report 6e.
            // Codes 110 and 111 share their Thunk and Function values but have distinct codes, so
            // they pass this check.
            if (table[opcode.Code] is not null)
                throw new InvalidOperationException("Duplicate enemy AI opcode " + opcode.Name + ".");
            table[opcode.Code] = opcode;
        }
        // The array is assigned to _table only after every entry is placed, so a failed build
        // leaves no partial array cached.
        return table;
    }

    /// <summary>
    /// Yields the described opcodes in ascending code order by scanning all 256 slots and skipping
    /// empty ones; with the current list that is 144 entries, running from code 1 to 155. The
    /// iteration is deferred, so each enumeration rescans the array.
    /// </summary>
    public static IEnumerable<EnemyAiOpcode> All {
        get {
            // Reading Table here means that enumerating All builds the cache if no lookup has done
            // so yet.
            foreach (var opcode in Table)
                if (opcode is not null)
                    yield return opcode;
        }
    }

    /// <summary>
    /// Casting to uint folds the negative case into the upper-bound test: -1 becomes 4294967295 and
    /// fails &lt; 256, so any int outside 0..255 returns null without indexing. Inside the range,
    /// empty slots also give null; for example, Find(0x80) returns the clause entry for 128, while
    /// Find(0x75), which is 117, returns null.
    /// </summary>
    public static EnemyAiOpcode? Find(int code) =>
        unchecked((uint)code) < 256 ? Table[code] : null;

    /// <summary>
    /// Passes the span, start offset and byte count straight to BramezoBinary.HexBytes; no bounds
    /// check happens here.
    /// </summary>
    public static string Bytes(ReadOnlySpan<byte> code, int pc, int count) => BramezoBinary.HexBytes(code, pc, count);

    /// <summary>
    /// Source data for Build. Its order does not matter, because Build indexes by Code rather than
    /// position. Six entries set ReturnsCursor (1, 43, 45, 47, 110, 111), and four entries (98,
    /// 128, 153, 154) have a Function of 0, with 128 and 154 also sharing a Thunk. A new opcode
    /// needs a record with an unused Code, or the first lookup throws.
    /// </summary>
    private static readonly EnemyAiOpcode[] Generated = [
        new(1, EnemyAiOpcodeKind.Command, 2148003776, 2147985448, true),
        new(2, EnemyAiOpcodeKind.Command, 2148003796, 2147985524, false),
        new(3, EnemyAiOpcodeKind.Command, 2148003820, 2147985588, false),
        new(4, EnemyAiOpcodeKind.Command, 2148003836, 2147985664, false),
        new(5, EnemyAiOpcodeKind.Command, 2148003856, 2147985708, false),
        new(6, EnemyAiOpcodeKind.Command, 2148003876, 2147985768, false),
        new(7, EnemyAiOpcodeKind.Command, 2148003896, 2147985832, false),
        new(8, EnemyAiOpcodeKind.Command, 2148003912, 2147985872, false),
        new(9, EnemyAiOpcodeKind.Command, 2148003932, 2147985948, false),
        new(10, EnemyAiOpcodeKind.Command, 2148003952, 2147986016, false),
        new(11, EnemyAiOpcodeKind.Command, 2148003972, 2147986104, false),
        new(12, EnemyAiOpcodeKind.Command, 2148003992, 2147986164, false),
        new(13, EnemyAiOpcodeKind.Command, 2148004012, 2147986224, false),
        new(14, EnemyAiOpcodeKind.Command, 2148004032, 2147986280, false),
        new(15, EnemyAiOpcodeKind.Command, 2148004052, 2147986336, false),
        new(16, EnemyAiOpcodeKind.Command, 2148004072, 2147986392, false),
        new(17, EnemyAiOpcodeKind.Command, 2148004092, 2147986480, false),
        new(18, EnemyAiOpcodeKind.Command, 2148004112, 2147986560, false),
        new(19, EnemyAiOpcodeKind.Command, 2148004132, 2147986652, false),
        new(20, EnemyAiOpcodeKind.Command, 2148004152, 2147986724, false),
        new(21, EnemyAiOpcodeKind.Command, 2148004172, 2147986796, false),
        new(22, EnemyAiOpcodeKind.Command, 2148004192, 2147986864, false),
        new(23, EnemyAiOpcodeKind.Command, 2148004212, 2147986932, false),
        new(24, EnemyAiOpcodeKind.Command, 2148004232, 2147987000, false),
        new(25, EnemyAiOpcodeKind.Command, 2148004252, 2147987096, false),
        new(26, EnemyAiOpcodeKind.Command, 2148004272, 2147987184, false),
        new(27, EnemyAiOpcodeKind.Command, 2148004292, 2147987292, false),
        new(28, EnemyAiOpcodeKind.Command, 2148004312, 2147987372, false),
        new(29, EnemyAiOpcodeKind.Command, 2148004332, 2147987452, false),
        new(30, EnemyAiOpcodeKind.Command, 2148004352, 2147987520, false),
        new(31, EnemyAiOpcodeKind.Command, 2148004372, 2147987588, false),
        new(32, EnemyAiOpcodeKind.Command, 2148004392, 2147987656, false),
        new(33, EnemyAiOpcodeKind.Command, 2148004412, 2147987764, false),
        new(34, EnemyAiOpcodeKind.Command, 2148004432, 2147987864, false),
        new(35, EnemyAiOpcodeKind.Command, 2148004452, 2147987976, false),
        new(36, EnemyAiOpcodeKind.Command, 2148004472, 2147988068, false),
        new(37, EnemyAiOpcodeKind.Command, 2148004492, 2147988160, false),
        new(38, EnemyAiOpcodeKind.Command, 2148004512, 2147988240, false),
        new(39, EnemyAiOpcodeKind.Command, 2148004532, 2147988320, false),
        new(40, EnemyAiOpcodeKind.Command, 2148004552, 2147988400, false),
        new(41, EnemyAiOpcodeKind.Command, 2148004572, 2147988452, false),
        new(42, EnemyAiOpcodeKind.Command, 2148004592, 2147988516, false),
        new(43, EnemyAiOpcodeKind.Command, 2148004612, 2147988664, true),
        new(44, EnemyAiOpcodeKind.Command, 2148004636, 2147988856, false),
        new(45, EnemyAiOpcodeKind.Command, 2148004656, 2147989000, true),
        new(46, EnemyAiOpcodeKind.Command, 2148004680, 2147989184, false),
        new(47, EnemyAiOpcodeKind.Command, 2148004700, 2147989424, true),
        new(48, EnemyAiOpcodeKind.Command, 2148004724, 2147989716, false),
        new(49, EnemyAiOpcodeKind.Command, 2148004744, 2147989780, false),
        new(50, EnemyAiOpcodeKind.Command, 2148004764, 2147989848, false),
        new(51, EnemyAiOpcodeKind.Command, 2148004784, 2147989900, false),
        new(52, EnemyAiOpcodeKind.Command, 2148004804, 2147989960, false),
        new(53, EnemyAiOpcodeKind.Command, 2148004824, 2147990020, false),
        new(54, EnemyAiOpcodeKind.Command, 2148004844, 2147990084, false),
        new(55, EnemyAiOpcodeKind.Command, 2148004864, 2147990152, false),
        new(56, EnemyAiOpcodeKind.Command, 2148004880, 2147990200, false),
        new(57, EnemyAiOpcodeKind.Command, 2148004896, 2147990248, false),
        new(58, EnemyAiOpcodeKind.Command, 2148004916, 2147990316, false),
        new(59, EnemyAiOpcodeKind.Command, 2148004936, 2147990384, false),
        new(60, EnemyAiOpcodeKind.Command, 2148004956, 2147990488, false),
        new(61, EnemyAiOpcodeKind.Command, 2148004976, 2147990592, false),
        new(62, EnemyAiOpcodeKind.Command, 2148004996, 2147990660, false),
        new(63, EnemyAiOpcodeKind.Command, 2148005016, 2147990760, false),
        new(64, EnemyAiOpcodeKind.Command, 2148005036, 2147990876, false),
        new(65, EnemyAiOpcodeKind.Command, 2148005056, 2147991208, false),
        new(66, EnemyAiOpcodeKind.Command, 2148005076, 2147991616, false),
        new(67, EnemyAiOpcodeKind.Command, 2148005096, 2147991972, false),
        new(68, EnemyAiOpcodeKind.Command, 2148005116, 2147992380, false),
        new(69, EnemyAiOpcodeKind.Command, 2148005136, 2147992736, false),
        new(70, EnemyAiOpcodeKind.Command, 2148005156, 2147992960, false),
        new(71, EnemyAiOpcodeKind.Command, 2148005176, 2147993208, false),
        new(72, EnemyAiOpcodeKind.Command, 2148005196, 2147993436, false),
        new(73, EnemyAiOpcodeKind.Command, 2148005216, 2147993664, false),
        new(74, EnemyAiOpcodeKind.Command, 2148005236, 2147994068, false),
        new(75, EnemyAiOpcodeKind.Command, 2148005256, 2147994400, false),
        new(76, EnemyAiOpcodeKind.Command, 2148005276, 2147994704, false),
        new(77, EnemyAiOpcodeKind.Command, 2148005296, 2147994896, false),
        new(78, EnemyAiOpcodeKind.Command, 2148005316, 2147995088, false),
        new(79, EnemyAiOpcodeKind.Command, 2148005336, 2147995300, false),
        new(80, EnemyAiOpcodeKind.Command, 2148005356, 2147995576, false),
        new(81, EnemyAiOpcodeKind.Command, 2148005376, 2147995852, false),
        new(82, EnemyAiOpcodeKind.Command, 2148005396, 2147995976, false),
        new(83, EnemyAiOpcodeKind.Command, 2148005420, 2147996072, false),
        new(84, EnemyAiOpcodeKind.Command, 2148005440, 2147996124, false),
        new(85, EnemyAiOpcodeKind.Command, 2148005460, 2147996428, false),
        new(86, EnemyAiOpcodeKind.Command, 2148005480, 2147996484, false),
        new(87, EnemyAiOpcodeKind.Command, 2148005500, 2147996792, false),
        new(88, EnemyAiOpcodeKind.Command, 2148005520, 2147997104, false),
        new(89, EnemyAiOpcodeKind.Command, 2148005540, 2147997200, false),
        new(90, EnemyAiOpcodeKind.Command, 2148005560, 2147997352, false),
        new(91, EnemyAiOpcodeKind.Command, 2148005580, 2147997620, false),
        new(92, EnemyAiOpcodeKind.Command, 2148005600, 2147997888, false),
        new(93, EnemyAiOpcodeKind.Command, 2148005620, 2147998236, false),
        new(94, EnemyAiOpcodeKind.Command, 2148005640, 2147998584, false),
        new(95, EnemyAiOpcodeKind.Command, 2148005660, 2147998968, false),
        new(96, EnemyAiOpcodeKind.Command, 2148005680, 2147999352, false),
        new(97, EnemyAiOpcodeKind.Command, 2148005700, 2147999700, false),
        new(98, EnemyAiOpcodeKind.Command, 2148006044, 0, false),
        new(99, EnemyAiOpcodeKind.Command, 2148005720, 2148000084, false),
        new(100, EnemyAiOpcodeKind.Command, 2148005740, 2148000208, false),
        new(101, EnemyAiOpcodeKind.Command, 2148005760, 2148000308, false),
        new(102, EnemyAiOpcodeKind.Command, 2148005780, 2148000564, false),
        new(103, EnemyAiOpcodeKind.Command, 2148005800, 2148000824, false),
        new(104, EnemyAiOpcodeKind.Command, 2148005820, 2148001108, false),
        new(105, EnemyAiOpcodeKind.Command, 2148005840, 2148001396, false),
        new(106, EnemyAiOpcodeKind.Command, 2148005856, 2148001440, false),
        new(107, EnemyAiOpcodeKind.Command, 2148005876, 2148001520, false),
        new(108, EnemyAiOpcodeKind.Command, 2148005896, 2148001600, false),
        new(109, EnemyAiOpcodeKind.Command, 2148005916, 2148001664, false),
        new(110, EnemyAiOpcodeKind.Command, 2148006024, 2147985340, true),
        new(111, EnemyAiOpcodeKind.Command, 2148006024, 2147985340, true),
        new(112, EnemyAiOpcodeKind.Command, 2148005936, 2148001728, false),
        new(113, EnemyAiOpcodeKind.Command, 2148005952, 2148001764, false),
        new(114, EnemyAiOpcodeKind.Command, 2148005972, 2148001964, false),
        new(115, EnemyAiOpcodeKind.Command, 2148005988, 2148002016, false),
        new(116, EnemyAiOpcodeKind.Command, 2148006008, 2148002100, false),
        new(128, EnemyAiOpcodeKind.Clause, 2148006184, 0, false),
        new(129, EnemyAiOpcodeKind.Clause, 2148006200, 2148002132, false),
        new(130, EnemyAiOpcodeKind.Clause, 2148006220, 2148002188, false),
        new(131, EnemyAiOpcodeKind.Clause, 2148006240, 2148002256, false),
        new(132, EnemyAiOpcodeKind.Clause, 2148006260, 2148002312, false),
        new(133, EnemyAiOpcodeKind.Clause, 2148006280, 2148002380, false),
        new(134, EnemyAiOpcodeKind.Clause, 2148006300, 2148002436, false),
        new(135, EnemyAiOpcodeKind.Clause, 2148006320, 2148002504, false),
        new(136, EnemyAiOpcodeKind.Clause, 2148006340, 2148002568, false),
        new(137, EnemyAiOpcodeKind.Clause, 2148006360, 2148002640, false),
        new(138, EnemyAiOpcodeKind.Clause, 2148006380, 2148002704, false),
        new(139, EnemyAiOpcodeKind.Clause, 2148006400, 2148002776, false),
        new(140, EnemyAiOpcodeKind.Clause, 2148006420, 2148002832, false),
        new(141, EnemyAiOpcodeKind.Clause, 2148006440, 2148002900, false),
        new(142, EnemyAiOpcodeKind.Clause, 2148006460, 2148002964, false),
        new(143, EnemyAiOpcodeKind.Clause, 2148006480, 2148003036, false),
        new(144, EnemyAiOpcodeKind.Clause, 2148006500, 2148003092, false),
        new(145, EnemyAiOpcodeKind.Clause, 2148006520, 2148003160, false),
        new(146, EnemyAiOpcodeKind.Clause, 2148006540, 2148003224, false),
        new(147, EnemyAiOpcodeKind.Clause, 2148006560, 2148003296, false),
        new(148, EnemyAiOpcodeKind.Clause, 2148006580, 2148003368, false),
        new(149, EnemyAiOpcodeKind.Clause, 2148006600, 2148003440, false),
        new(150, EnemyAiOpcodeKind.Clause, 2148006616, 2148003496, false),
        new(151, EnemyAiOpcodeKind.Clause, 2148006632, 2148003536, false),
        new(152, EnemyAiOpcodeKind.Clause, 2148006648, 2148003560, false),
        new(153, EnemyAiOpcodeKind.Clause, 2148006192, 0, false),
        new(154, EnemyAiOpcodeKind.Clause, 2148006184, 0, false),
        new(155, EnemyAiOpcodeKind.Clause, 2148006664, 2148003652, false),
    ];
}
