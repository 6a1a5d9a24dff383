/*
 * Maps script bytes to opcode rows and decodes one instruction at a time. At reads the byte at a
 * PC, folds an fe prefix and its sub-opcode into a second bank at slot 256 + sub, and returns that
 * slot's row. Decode takes the row's fixed length or, for rows authored with length 0, works one
 * out from the bytes after the opcode in DynamicLength, then checks that the instruction fits in
 * the code. Target uses BinaryPrimitives to read the little-endian u16 jump or call address out of
 * an instruction Decode produced over the same span. The rows live in Generated and are copied
 * into a 512-slot array on first use, which the Table property caches for every lookup. Each
 * failure throws FieldScriptException with the PC, the opcode index and hex bytes formatted by
 * Bytes.
 */
using System.Buffers.Binary;

namespace Bramezo.Field;

/// <summary>
/// The opcode table the interpreter runs. The table only yields authored rows, and Build rejects a
/// duplicate entry. Rows with Length 0 have operand layouts that only the live interpreter can
/// complete and are decoded (DynamicLength) or refused at run time. Extended rows are keyed by 256
/// plus the sub-opcode.
/// </summary>
public static class FieldOpcodes
{
    /// <summary>
    /// The prefix byte that selects the extended bank. At never looks up slot 0xfe itself; it
    /// replaces it with 0x100 | sub, so no row for code 254 is authored and the rows for 253 and
    /// 255 sit on either side of the gap. Changing this value changes which byte acts as the prefix
    /// in every script, and slot 254 would need a row if the prefix moved.
    /// </summary>
    public const int Extended = 0xfe;
    /// <summary>
    /// Number of sub-opcodes accepted after the fe prefix, 0x00 through 0xe2; At refuses any sub of
    /// 0xe3 or more before it indexes the table. The highest slot At can reach is 0x100 | 0xe2 =
    /// 0x1e2 = 482, which is the last row in Generated and lies well inside the 512 slots Build
    /// allocates. Raising this value also needs matching rows, or an accepted sub with no row is
    /// reported as a missing table row rather than as a bad sub-opcode.
    /// </summary>
    public const int ExtendedCount = 0xe3;

    /// <summary>
    /// Backing store for Table, and null until the first access. It stays null if Build throws, so
    /// every later access runs Build again and throws the same duplicate error rather than working
    /// from a half-filled array.
    /// </summary>
    private static OpcodeInfo[] _table;

    /// <summary>
    /// Builds the slot array on first read and returns the cached array afterwards. Slots are
    /// indexed by opcode code, so 0..255 hold single-byte opcodes and 256 + sub holds fe
    /// sub-opcodes. _table is referenced only here, so every lookup in At and All goes through this
    /// lazy build.
    /// </summary>
    private static OpcodeInfo[] Table => _table ??= Build();

    /// <summary>
    /// Authored rows in ascending code order: 0 through 253, then 255, then the extended bank 256
    /// through 482. Each row gives its code, a handler address, a byte length counted from the
    /// first opcode byte (the fe prefix included for extended rows), a flow kind, the offset of a
    /// u16 target operand or -1, an evidence tag and a note. Length 0 marks a row whose size Decode
    /// must work out from its operands. Rows tagged Evidence.Unknown all pair length 0 with
    /// OpcodeFlow.Unknown, so Decode refuses each of them. Every Jump, Branch and Call row has a
    /// non-negative target offset.
    /// </summary>
    private static readonly OpcodeInfo[] Generated =
    {
        new OpcodeInfo(0, 0x800a1b70, 1, OpcodeFlow.Stop, -1, Evidence.Manual, "800a1b70: frees the running slot (flags |= 0x3c0000, slot+0x8f = 0xff), sets 800affec/800b00c0"),
        new OpcodeInfo(1, 0x800a1e74, 3, OpcodeFlow.Jump, 1, Evidence.Manual, "800a1e74: PC = u16 at +1 (800acdb8)"),
        new OpcodeInfo(2, 0x800a1bd0, 8, OpcodeFlow.Branch, 6, Evidence.Manual, "800a1bd0: control byte +5; true -> PC+8, false -> PC = u16 at +6"),
        new OpcodeInfo(3, 0x8009c104, 4, OpcodeFlow.Next, -1, Evidence.Manual, "8009c104 -> 8009c5a8(.., 2), which adds 4 (8009cc7c)"),
        new OpcodeInfo(4, 0x800a1a8c, 1, OpcodeFlow.Stop, -1, Evidence.Manual, "800a1a8c: restarts priority-7 slots at their entry 1 (800a3090) and frees the running slot"),
        new OpcodeInfo(5, 0x800a17f4, 3, OpcodeFlow.Call, 1, Evidence.Manual, "800a17f4: pushes PC+3 on the entity stack (+0x78, depth at +0x12c bits 6..8), PC = u16 at +1"),
        new OpcodeInfo(6, 0x800a1730, 5, OpcodeFlow.Call, 1, Evidence.Manual, "800a1730: like 05 but pushes PC+5 (two operand bytes after the target are not read here)"),
        new OpcodeInfo(7, 0x8009eb78, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(8, 0x8009ed68, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(9, 0x8009f0a0, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(10, 0x8009533c, 4, OpcodeFlow.Call, 2, Evidence.Manual, "8009533c: inside quad with stack space pushes PC+4 and calls u16 at +2; outside or full stack -> PC+4"),
        new OpcodeInfo(11, 0x800a1624, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(12, 0x8009f5a8, 1, OpcodeFlow.Stop, -1, Evidence.Manual, "8009f5a8: runs player control 8009f5f4 and restores PC; the slot repeats this instruction forever"),
        new OpcodeInfo(13, 0x800a18b8, 1, OpcodeFlow.Return, -1, Evidence.Manual, "800a18b8: depth (+0x12c bits 6..8) > 0 pops +0x78[depth-1]; else ends the slot like 00"),
        new OpcodeInfo(14, 0x80092404, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(15, 0x800923e4, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(16, 0x80098c00, 0, OpcodeFlow.Next, -1, Evidence.Manual, "80098c00 -> 80098cac: byte +1 == 0 starts the move (operands +2,+4,+6, flags +8; 9 bytes, 80098d84), otherwise the 2-byte continuation (sandbox: 9 with byte1 0, 2 otherwise)"),
        new OpcodeInfo(17, 0x80098c3c, 0, OpcodeFlow.Next, -1, Evidence.Manual, "80098c3c -> 80098cac: byte +1 == 0 starts the move (9 bytes); otherwise the continuation with its tick count u16 at +2 (4 bytes; read as +0xb from the start, 80098c6c)"),
        new OpcodeInfo(18, 0x80093200, 9, OpcodeFlow.Next, -1, Evidence.Manual, "80093200: same gate as 98 minus the movie check, then the 98 handler 800932d0 (field +1, entry +3; adds 5 at 800933d8), then 800acdec(0) / 800acdec(2) relative to the advanced PC (transition mode +5 -> 800b0048, ticks +7 -> 800afd14) and +4 at 800932b8: 9 bytes"),
        new OpcodeInfo(19, 0x800a2fc0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(20, 0x80093c48, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(21, 0x80093c6c, 1, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(22, 0x800a08b8, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(23, 0x8009e91c, 18, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(24, 0x8009e83c, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(25, 0x8009e4bc, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(26, 0x8009e428, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(27, 0x8009e35c, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(28, 0x8009e2c8, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(29, 0x8009e248, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(30, 0x8009e208, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(31, 0x8009e1a0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(32, 0x8009e10c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(33, 0x8009e094, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(34, 0x8009df10, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(35, 0x8009e040, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(36, 0x8009ddec, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(37, 0x8009de94, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(38, 0x8009dd34, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(39, 0x8009dc4c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(40, 0x8009dbc8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(41, 0x8009dac4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(42, 0x8009da1c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(43, 0x8009da44, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(44, 0x8009a130, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(45, 0x8009a024, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(46, 0x80099fc4, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(47, 0x80099ef8, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(48, 0x80099f48, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(49, 0x800961a0, 5, OpcodeFlow.Branch, 3, Evidence.Manual, "800961a0 -> 80096078: (u16 +1 & pad 800afe9c) != 0 -> PC+5 else PC = u16 +3"),
        new OpcodeInfo(50, 0x800961c8, 5, OpcodeFlow.Branch, 3, Evidence.Manual, "800961c8 -> 80096078 with the accumulated mask 800afc6c"),
        new OpcodeInfo(51, 0x800961f0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(52, 0x80096214, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(53, 0x8009d9a4, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(54, 0x8009d960, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(55, 0x8009d91c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(56, 0x8009d890, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(57, 0x8009d804, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(58, 0x8009d644, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(59, 0x8009d408, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(60, 0x8009d340, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(61, 0x8009d3a4, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(62, 0x8009d5b8, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(63, 0x8009d52c, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(64, 0x8009d4a0, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(65, 0x8009d2d0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(66, 0x8009d260, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(67, 0x8009d198, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(68, 0x80098184, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(69, 0x80097864, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(70, 0x80092808, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(71, 0x80092ea0, 6, OpcodeFlow.Next, -1, Evidence.Manual, "80092ea0 -> 80092894, which adds 6 (80092b34); waiting paths undo the advance (80092be0)"),
        new OpcodeInfo(72, 0x80093cd0, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(73, 0x80093d48, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(74, 0x80099980, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(75, 0x80098430, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(76, 0x800979f0, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(77, 0x80097954, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(78, 0x80098370, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(79, 0x80098274, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(80, 0x800977a4, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(81, 0x800976a8, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(82, 0x800980fc, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(83, 0x80098038, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(84, 0x800975c0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(85, 0x8009749c, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(86, 0x80093014, 10, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(87, 0x80099214, 0, OpcodeFlow.Next, -1, Evidence.Manual, "80099214: mode byte +1 & 3: 0..2 read operands to the flags byte +0xa and add 11 (80099460); 3 (800995fc) adds 2 (sandbox: 11 / 2)"),
        new OpcodeInfo(88, 0x80094918, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(89, 0x8009f4cc, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(90, 0x8009524c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(91, 0x80095284, 1, OpcodeFlow.Stop, -1, Evidence.Manual, "80095284: clears the motion vectors and yields without moving the PC: the slot stays on this instruction"),
        new OpcodeInfo(92, 0x800a0228, 3, OpcodeFlow.Next, -1, Evidence.Manual, "800a0228: runs bc (800a0d3c, +1) then adds 2 (800a0490); other path adds 3 (800a04f4)"),
        new OpcodeInfo(93, 0x8009a174, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(94, 0x8009a1ac, 1, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(95, 0x8009ad6c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(96, 0x8008fdd0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(97, 0x8008fe2c, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(98, 0x8008ff04, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(99, 0x8008ff90, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(100, 0x80090068, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(101, 0x800900c4, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(102, 0x8009019c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(103, 0x8009abfc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(104, 0x8009ac34, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(105, 0x8009ac7c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(106, 0x8009acb4, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(107, 0x8009ab5c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(108, 0x8009abac, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(109, 0x8009a6ac, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(110, 0x8009a768, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(111, 0x8009a2a8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(112, 0x8009a1e4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(113, 0x80093568, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(114, 0x8008f724, 3, OpcodeFlow.Next, -1, Evidence.Manual, "8008f724: waits for 800adbdc, then 8008f7b8 reads 800acdec +1 and adds 3 (8008f830/8008f8e0)"),
        new OpcodeInfo(115, 0x80086c34, 8, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(116, 0x8008f668, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(117, 0x8008f76c, 3, OpcodeFlow.Next, -1, Evidence.Manual, "8008f76c: as 72 with 80053340 = -1; 8008f7b8 adds 3"),
        new OpcodeInfo(118, 0x80093a68, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(119, 0x80093a98, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(120, 0x800973a4, 4, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(121, 0x80097264, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(122, 0x800972ac, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(123, 0x800969fc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(124, 0x80096f18, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(125, 0x80097010, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(126, 0x80097108, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(127, 0x80095300, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(128, 0x80092664, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(129, 0x800926c8, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(130, 0x80093664, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(131, 0x80092768, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(132, 0x80096644, 5, OpcodeFlow.Branch, 3, Evidence.Manual, "80096644: var 0 < operand(+1) -> PC+5 else PC = u16 +3"),
        new OpcodeInfo(133, 0x800966b4, 5, OpcodeFlow.Branch, 3, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(134, 0x80096724, 5, OpcodeFlow.Branch, 3, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(135, 0x80096790, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(136, 0x800967e8, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(137, 0x80095e48, 6, OpcodeFlow.Branch, 4, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(138, 0x80095c00, 4, OpcodeFlow.Branch, 2, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(139, 0x800962c0, 5, OpcodeFlow.Branch, 3, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(140, 0x8009631c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(141, 0x8009640c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(142, 0x80095f24, 7, OpcodeFlow.Branch, 5, Evidence.Manual, "80095f24: u32 at +1 <= [8005a39c]+0x1924 -> PC+7 else PC = u16 +5"),
        new OpcodeInfo(143, 0x80095fb8, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(144, 0x8009601c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(145, 0x800964b0, 4, OpcodeFlow.Branch, 2, Evidence.Manual, "800964b0: byte +1 in party 80062590[0..2] -> PC+4 else PC = u16 +2"),
        new OpcodeInfo(146, 0x800a19b0, 1, OpcodeFlow.Stop, -1, Evidence.Manual, "800a19b0: resets all eight slots (as 800a2364), the call depth and +0x84, yields; entry 1 restarts on the next frame"),
        new OpcodeInfo(147, 0x800a1364, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(148, 0x800945d4, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(149, 0x80094650, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(150, 0x8009468c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(151, 0x8009a634, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(152, 0x800932d0, 5, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(153, 0x8008fb98, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(154, 0x8008fc4c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(155, 0x8008fd40, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(156, 0x8009bb0c, 1, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(157, 0x8009a34c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(158, 0x8009b9a0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(159, 0x8009ba0c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(160, 0x8009ba7c, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(161, 0x8009a670, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(162, 0x8009a58c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(163, 0x80090228, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(164, 0x8009a490, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(165, 0x8009a534, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(166, 0x80097410, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(167, 0x8009f5f4, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(168, 0x8009d1f0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(169, 0x8009bc98, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(170, 0x8009acec, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(171, 0x80090300, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(172, 0x800903bc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(173, 0x80090b18, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(174, 0x80090b9c, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(175, 0x80090c20, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(176, 0x80090cb8, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(177, 0x80090d50, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(178, 0x8009a5e0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(179, 0x8009731c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(180, 0x80097364, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(181, 0x8009b8e4, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(182, 0x8009b6ac, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(183, 0x8009addc, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(184, 0x8009ae0c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(185, 0x80096534, 4, OpcodeFlow.Branch, 2, Evidence.Manual, "80096534: bit (byte +1) of [8005a39c]+0x1d30 set -> PC+4 else PC = u16 +2"),
        new OpcodeInfo(186, 0x800965a8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(187, 0x800965f4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(188, 0x800a0d3c, 1, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(189, 0x80094a5c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(190, 0x80094acc, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(191, 0x80094b3c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(192, 0x80094bac, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(193, 0x80094c1c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(194, 0x80094c8c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(195, 0x800972f4, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(196, 0x80093e30, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(197, 0x80093fc0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(198, 0x800a1e9c, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(199, 0x8009b824, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(200, 0x8009b884, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(201, 0x80095734, 4, OpcodeFlow.Branch, 2, Evidence.Manual, "80095734: all four NCLIP tests pass -> PC+4 (80095868); outside -> PC=u16 at +2 (80095874..80095890), run budget +1"),
        new OpcodeInfo(202, 0x8009a824, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(203, 0x800958c0, 4, OpcodeFlow.Branch, 2, Evidence.Manual, "800958c0: height band then four NCLIP tests; inside -> PC+4, outside -> PC=u16 at +2; run budget +1 on the skip"),
        new OpcodeInfo(204, 0x80095520, 4, OpcodeFlow.Call, 2, Evidence.Manual, "80095520: height band then quad test; inside with stack space pushes PC+4 and calls u16 at +2; outside or full stack -> PC+4"),
        new OpcodeInfo(205, 0x8009da70, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(206, 0x8009da98, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(207, 0x8009ce48, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(208, 0x8009cee0, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(209, 0x8009cf70, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(210, 0x8009c0b4, 4, OpcodeFlow.Next, -1, Evidence.Manual, "8009c0b4 -> 8009c5a8, which adds 4 (8009cc7c)"),
        new OpcodeInfo(211, 0x8009c0dc, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(212, 0x8009c01c, 5, OpcodeFlow.Next, -1, Evidence.Manual, "8009c01c: actor +1, PC+1 (8009c054), then 8009c5a8 adds 4 (8009cc7c); absent actor adds 6, skipping the following 1-byte 9c (8009c09c)"),
        new OpcodeInfo(213, 0x80092628, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(214, 0x800925a0, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(215, 0x800946bc, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(216, 0x80094710, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(217, 0x80094764, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(218, 0x800921e8, 17, OpcodeFlow.Next, -1, Evidence.Manual, "800921e8: adds 0x11 (800923b4)"),
        new OpcodeInfo(219, 0x80091f84, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(220, 0x80092044, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(221, 0x80091e00, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(222, 0x8009d6d8, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(223, 0x8009d768, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(224, 0x80091e98, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(225, 0x80091bbc, 14, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(226, 0x80096150, 5, OpcodeFlow.Branch, 3, Evidence.Manual, "80096150 -> 800960e4: u16 +1 == pad -> PC+5 else PC = u16 +3"),
        new OpcodeInfo(227, 0x80096178, 5, OpcodeFlow.Branch, 3, Evidence.Manual, "80096178 -> 800960e4 with the accumulated mask"),
        new OpcodeInfo(228, 0x80091ad4, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(229, 0x80091944, 17, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(230, 0x80091a08, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(231, 0x80091a78, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(232, 0x80094158, 7, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(233, 0x800943ac, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(234, 0x80092dfc, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(235, 0x800910c0, 20, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(236, 0x80091318, 15, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(237, 0x800915c4, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(238, 0x80091720, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(239, 0x8008fa38, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(240, 0x80090dec, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(241, 0x8008b248, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(242, 0x8008f90c, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(243, 0x80090e70, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(244, 0x8009be9c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(245, 0x8009c12c, 4, OpcodeFlow.Next, -1, Evidence.Manual, "8009c12c -> 8009c5a8(.., 3), which adds 4 (8009cc7c)"),
        new OpcodeInfo(246, 0x8008e8c8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(247, 0x8008e85c, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(248, 0x8008e59c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(249, 0x8008de64, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(250, 0x800947b0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(251, 0x8008d780, 5, OpcodeFlow.Branch, 3, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(252, 0x8009bf8c, 5, OpcodeFlow.Next, -1, Evidence.Manual, "8009bf8c: actor +1; present: the d4 dialogue path (8009c01c: +1, then 8009c5a8 adds 4 at 8009cc7c); absent (0xff) adds 6, also skipping the 1-byte 9c that follows (8009c004)"),
        new OpcodeInfo(253, 0x800a2fc0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(255, 0x800a2fc0, 1, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(256, 0x8008d2d8, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(257, 0x8009f424, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(258, 0x80095b3c, 5, OpcodeFlow.Branch, 3, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(259, 0x8008d0f4, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(260, 0x8008d26c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(261, 0x80095cc4, 7, OpcodeFlow.Branch, 5, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(262, 0x80095d6c, 7, OpcodeFlow.Branch, 5, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(263, 0x8008d604, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(264, 0x8008d180, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(265, 0x8008d078, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(266, 0x8008d684, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(267, 0x8008d700, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(268, 0x8008cfec, 14, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(269, 0x8008cf9c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(270, 0x8008c84c, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(271, 0x8008c938, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(272, 0x8008ca60, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(273, 0x8008cb4c, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(274, 0x8008cc74, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(275, 0x8008cd48, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(276, 0x8008cdd4, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(277, 0x800a14f0, 6, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(278, 0x8008c7d8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(279, 0x8009aa00, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(280, 0x8008bdd8, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(281, 0x8008c334, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(282, 0x8008b894, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(283, 0x8008b5d4, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(284, 0x80098a7c, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(285, 0x800984ec, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(286, 0x8009fb98, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(287, 0x8009fdd4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(288, 0x8009fe4c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(289, 0x800a06e8, 4, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(290, 0x8009b664, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(291, 0x8009b398, 21, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(292, 0x8009b210, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(293, 0x8008d5c8, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(294, 0x8008b2f0, 16, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(295, 0x8008b328, 0, OpcodeFlow.Next, -1, Evidence.Manual, "8008b328: mode byte +2: 0 reads u16 +3 and adds 4 after the fe byte (8008b3d4: 5 bytes); 1 waits on 800b2078 then adds 2 (8008b3ec); 2, 3 add 2 (8008b410, 8008b438): 3 bytes"),
        new OpcodeInfo(296, 0x8008e4ec, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(297, 0x8008e518, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(298, 0x8008e544, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(299, 0x8008e570, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(300, 0x8008debc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(301, 0x8008df44, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(302, 0x8008dfcc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(303, 0x8008e054, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(304, 0x8008e3e8, 6, OpcodeFlow.Branch, 4, Evidence.Manual, "8008e3e8 -> 8008e148 (after fe: mask +1, target +3, length 5)"),
        new OpcodeInfo(305, 0x8008e414, 6, OpcodeFlow.Branch, 4, Evidence.Manual, "8008e414 -> 8008e148"),
        new OpcodeInfo(306, 0x8008e440, 6, OpcodeFlow.Branch, 4, Evidence.Manual, "8008e440 -> 8008e148"),
        new OpcodeInfo(307, 0x8008e46c, 6, OpcodeFlow.Branch, 4, Evidence.Manual, "8008e46c -> 8008e148"),
        new OpcodeInfo(308, 0x8008e298, 7, OpcodeFlow.Branch, 5, Evidence.Manual, "8008e298 -> 8008e0dc (after fe: mask +1, actor +3, target +4, length 6)"),
        new OpcodeInfo(309, 0x8008e2ec, 7, OpcodeFlow.Branch, 5, Evidence.Manual, "8008e2ec -> 8008e0dc"),
        new OpcodeInfo(310, 0x8008e340, 7, OpcodeFlow.Branch, 5, Evidence.Manual, "8008e340 -> 8008e0dc"),
        new OpcodeInfo(311, 0x8008e394, 7, OpcodeFlow.Branch, 5, Evidence.Manual, "8008e394 -> 8008e0dc"),
        new OpcodeInfo(312, 0x8008e1b4, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(313, 0x8008d230, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(314, 0x8008ced0, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(315, 0x8008ce64, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(316, 0x8008b180, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(317, 0x8008aec8, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(318, 0x8008afd8, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(319, 0x8008b0e8, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(320, 0x80092148, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(321, 0x8009fc48, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(322, 0x8009fcac, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(323, 0x8009b15c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(324, 0x8009b184, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(325, 0x8009a0fc, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(326, 0x8008ae5c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(327, 0x8008b144, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(328, 0x8008b518, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(329, 0x8008dafc, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(330, 0x8008ace8, 4, OpcodeFlow.Next, -1, Evidence.Manual, "8008ace8: waits by undoing the fe advance (8008ad3c, 8008ae34); operand 800acdec ex+1; adds 3 after the fe byte (8008ae14)"),
        new OpcodeInfo(331, 0x8008a9ac, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(332, 0x8008a974, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(333, 0x8008a93c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(334, 0x8008aa60, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(335, 0x80093bb0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(336, 0x80093bd4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(337, 0x80093bfc, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(338, 0x80093c20, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(339, 0x80093ac8, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(340, 0x80093b10, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(341, 0x80093740, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(342, 0x80093930, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(343, 0x800937e0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(344, 0x80093824, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(345, 0x800939a0, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(346, 0x80093a04, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(347, 0x8008b210, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(348, 0x800a0fd8, 0, OpcodeFlow.Next, -1, Evidence.Manual, "800a0fd8: mode byte +2: 0 and 1 add 2 after the fe byte (800a10e4, 800a11d0: 3 bytes), 2 adds 4 (800a12b0: 5 bytes)"),
        new OpcodeInfo(349, 0x8008f6ac, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(350, 0x8008f2d8, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(351, 0x8008f1c8, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(352, 0x8008ec30, 10, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(353, 0x8008e9f8, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(354, 0x8008f444, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(355, 0x8008f4a0, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(356, 0x8008f5e4, 4, OpcodeFlow.Next, -1, Evidence.Manual, "8008f5e4: operand 800acdec ex+1; adds 3 after the fe byte (8008f628) or undoes the fe advance (8008f640); yields"),
        new OpcodeInfo(357, 0x8008f4fc, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(358, 0x8008f558, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(359, 0x8008ee14, 20, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(360, 0x80092c20, 7, OpcodeFlow.Next, -1, Evidence.Manual, "80092c20: x +2, z +4 with flags byte +6 (80092cd4 reads ex+5); waits by undoing the fe advance (80092cac)"),
        new OpcodeInfo(361, 0x8008a6e0, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(362, 0x8008a604, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(363, 0x8008a640, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(364, 0x8008a5a0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(365, 0x8008fb28, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(366, 0x8008fabc, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(367, 0x8008b45c, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(368, 0x80089f54, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(369, 0x8009899c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(370, 0x800988b8, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(371, 0x8009861c, 13, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(372, 0x800985bc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(373, 0x800989f0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(374, 0x80098738, 17, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(375, 0x8008a2e8, 0, OpcodeFlow.Next, -1, Evidence.Manual, "8008a2e8: phase byte +2: 0 and 2 are 3 bytes, 1 (file +3, x +5, y +7, clut +9, flags +0xb) is 12; waits re-run the instruction (8008a324)"),
        new OpcodeInfo(376, 0x8008a4f0, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(377, 0x8008a4e8, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(378, 0x8008a4e0, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(379, 0x8008a518, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(380, 0x8008a500, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(381, 0x8008a508, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(382, 0x8008a510, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
        new OpcodeInfo(383, 0x8008a244, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(384, 0x80089fd0, 16, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(385, 0x8008a08c, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(386, 0x8008a148, 26, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(387, 0x80092fb4, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(388, 0x800933f8, 10, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(389, 0x8008a2a0, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(390, 0x80089f94, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(391, 0x800936e4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(392, 0x80089bf0, 19, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(393, 0x80089dcc, 12, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(394, 0x80089f18, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(395, 0x80089b54, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(396, 0x8008f3d0, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(397, 0x8008f394, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(398, 0x8008f348, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(399, 0x80088790, 9, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(400, 0x80089004, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(401, 0x80089174, 15, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(402, 0x80089374, 15, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(403, 0x80089574, 12, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(404, 0x800896d4, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(405, 0x80089880, 15, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(406, 0x80089a80, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(407, 0x80089ae4, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(408, 0x800884cc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(409, 0x8008848c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(410, 0x8008f0b4, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(411, 0x8008ef5c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(412, 0x8008efa0, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(413, 0x8008f070, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(414, 0x8008efe4, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(415, 0x800883d4, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(416, 0x8008ea58, 13, OpcodeFlow.Next, -1, Evidence.Manual, "8008ea58: operands +2,+4,+6,+8,+10 with flags +0xc (8008eab0 reads ex+0xb), adds 0xc after the fe byte (8008ec18); waits by undoing the fe advance (8008ea8c)"),
        new OpcodeInfo(417, 0x80088360, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(418, 0x8008825c, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(419, 0x800881e8, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(420, 0x80088198, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(421, 0x80088c1c, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(422, 0x800888a4, 6, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(423, 0x800889bc, 10, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(424, 0x80090a10, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(425, 0x80090a94, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(426, 0x8008db2c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(427, 0x8008dc74, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(428, 0x8008dd6c, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(429, 0x80096b58, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(430, 0x80096af4, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(431, 0x8008800c, 19, OpcodeFlow.Next, -1, Evidence.Manual, "8008800c: operands +2..+0x10 (flags byte ex+0xb, result variable u16 at ex+0x10 written by 800a3074), adds 0x12 after the fe byte (8008817c)"),
        new OpcodeInfo(432, 0x8008aacc, 0, OpcodeFlow.Next, -1, Evidence.Manual, "8008aacc: mode byte +2: 1 adds 2 after the fe byte (8008ab90: 3 bytes); otherwise operands +3,+5 and 6 (8008aca8: 7 bytes); waits re-run the instruction (8008acc0)"),
        new OpcodeInfo(433, 0x80087fd4, 2, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(434, 0x80096d28, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(435, 0x80096e20, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(436, 0x80096c40, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(437, 0x80087fa4, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(438, 0x80087e98, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(439, 0x80087e5c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(440, 0x80087de0, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(441, 0x80087b5c, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(442, 0x80087c34, 11, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(443, 0x80087d30, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(444, 0x80087d80, 5, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(445, 0x80088b68, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(446, 0x80087c0c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(447, 0x80087848, 14, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(448, 0x80087800, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(449, 0x80088508, 8, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(450, 0x80088674, 10, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(451, 0x8009e014, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(452, 0x8009df78, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(453, 0x80086f7c, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(454, 0x8008bc80, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(455, 0x800882b8, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(456, 0x80088cf8, 19, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(457, 0x80088d18, 19, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(458, 0x800a0ee8, 3, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(459, 0x800a0eb0, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(460, 0x800a0e54, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(461, 0x800a0dfc, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(462, 0x800a0dc0, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(463, 0x80093888, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(464, 0x8008764c, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(465, 0x8008754c, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(466, 0x8008752c, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(467, 0x80087420, 18, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(468, 0x80086fd0, 0, OpcodeFlow.Next, -1, Evidence.Manual, "80086fd0: mode byte +2: 0, 2 add 2 after the fe byte (80087064, 80087084: 3 bytes); 1, 3 read u16 +3..+9 and add 10 (80087124: 11 bytes)"),
        new OpcodeInfo(469, 0x80087960, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(470, 0x800879d0, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(471, 0x80087ab8, 7, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(472, 0x80087a40, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(473, 0x80087a7c, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(474, 0x80093790, 2, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(475, 0x80097200, 4, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(476, 0x800873c4, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(477, 0x800871b0, 0, OpcodeFlow.Next, -1, Evidence.Manual, "800871b0: mode byte +2: 0 and 1 add 6 after the fe byte (80087348, 800872d8: 7 bytes), 2 adds 2 (8008738c: 3 bytes), 3 is 3 bytes"),
        new OpcodeInfo(478, 0x80087148, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(479, 0x80086e1c, 4, OpcodeFlow.Next, -1, Evidence.Static, "static: handler adds the length to +0xcc"),
        new OpcodeInfo(480, 0x80086de0, 3, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(481, 0x80087580, 6, OpcodeFlow.Next, -1, Evidence.Sandbox, "sandbox: PC advance observed over 8 operand fills"),
        new OpcodeInfo(482, 0x80086d4c, 0, OpcodeFlow.Unknown, -1, Evidence.Unknown, "length not established"),
    };
    /// <summary>
    /// Copies every Generated row into the slot named by its code and fails on the first code seen
    /// twice, so two rows for one opcode can never silently replace each other. Slots with no row
    /// stay null; At reports them as a missing row and All skips them. The 512 slots cover both
    /// banks, and the largest index At can produce is 0x1e2. A row with a negative code or a code
    /// of 512 or more would make the array store throw IndexOutOfRangeException here, during the
    /// first access to Table.
    /// </summary>
    private static OpcodeInfo[] Build()
    {
        // Two banks of 256: slots 0..255 for single-byte opcodes and 256..511 for fe sub-opcodes,
        // of which At can reach only 256..482 because ExtendedCount caps the sub-opcode at 0xe2.
        var table = new OpcodeInfo[512];
        // Walks the rows in authored order. Only codes must be unique; handler addresses may
        // repeat. For example, the rows for 19, 253 and 255 all name handler 0x800a2fc0, and that
        // passes the check.
        foreach (var info in Generated)
        {
            // A filled slot means an earlier row had the same code. Throwing here abandons the
            // whole build, so no partial table is stored in _table. The first caller of Table
            // (through At, Decode or an enumeration of All) sees the exception, and so does each
            // later caller.
            if (table[info.Code] is not null)
                throw new System.InvalidOperationException($"Duplicate opcode {info.Name}.");
            // The slot index equals info.Code, so a later lookup of Table[index] in At returns
            // exactly this row, and All yields it in code order regardless of where it stood in
            // Generated.
            table[info.Code] = info;
        }

        // Handed to Table, which stores it in _table. Build keeps no state of its own; each run
        // allocates a fresh array from Generated.
        return table;
    }

    /// <summary>
    /// Every authored row in slot order, single-byte opcodes first and the fe bank after, with
    /// empty slots left out. For the rows shown this is codes 0..253, 255, then 256..482, so a
    /// consumer sees extended rows under their 256 + sub codes rather than under the raw sub-opcode
    /// byte.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<OpcodeInfo> All
    {
        // The getter is an iterator, so nothing runs when All is read, not even the lazy table
        // build. The build, and any duplicate-code exception from it, happens on the first
        // MoveNext of an enumeration.
        get
        {
            // Enumerates the shared cached array each time. The null test drops slots with no row,
            // such as 254 and every slot above 482, so callers never receive null.
            foreach (var info in Table)
                if (info is not null)
                    yield return info;
        }
    }

    /// <summary>
    /// The opcode an instruction at this offset runs, with the fe sub-opcode applied and guarded
    /// against the 0xe3 entries the retail handler table ends at.
    /// </summary>
    public static OpcodeInfo At(System.ReadOnlySpan<byte> code, int pc)
    {
        // Casting both sides to uint folds the negative case into the same test. A pc of -1
        // becomes 0xffffffff and fails just as pc == code.Length does, so an empty span rejects
        // every pc. The exception passes -1 as the opcode because no byte could be read, and shows
        // no instruction bytes.
        if ((uint)pc >= (uint)code.Length)
            throw new FieldScriptException("PC outside the script code", pc, -1, "");

        // Starts as the raw byte, 0..255, which is also its table slot unless it is the fe prefix.
        int index = code[pc];
        // Only the prefix byte switches banks. Any other byte, including 0xff, is looked up
        // directly among the first 256 slots.
        if (index == Extended)
        {
            // The sub-opcode lives at pc + 1, so a prefix on the last byte of code is refused,
            // with just that one byte shown. Example: with code of length 10 and fe at pc 9, 9 + 1
            // >= 10 holds, so it throws.
            if (pc + 1 >= code.Length)
                throw new FieldScriptException("truncated fe opcode", pc, Extended, Bytes(code, pc, 1));
            // The byte right after the prefix. For extended rows it is also the byte DynamicLength
            // reads as mode, which is why the fe cases there select on the following byte, second,
            // at pc + 2.
            int sub = code[pc + 1];
            // Refuses sub-opcodes from 0xe3 up before they reach the table. The reported opcode is
            // the slot the sub would have mapped to, e.g. sub 0xf0 reports 0x1f0, and the two
            // bytes fe f0 are shown.
            if (sub >= ExtendedCount)
                throw new FieldScriptException($"fe sub-opcode {sub:x2} is past the 0x{ExtendedCount:x} retail handlers", pc, 0x100 | sub, Bytes(code, pc, 2));
            // Because sub is below 0xe3 and so below 0x100, OR-ing in 0x100 equals adding 256: sub
            // 0x27 becomes 0x127 (295) and sub 0xe2 becomes 0x1e2 (482). These are the codes used
            // by the extended rows in Generated and by the cases in DynamicLength.
            index = 0x100 | sub;
        }

        // Here index is at most 0x1e2, inside the 512 slots, so the only failure left is an empty
        // slot, reported with the slot index as the opcode. Two bytes are passed to Bytes even for
        // a single-byte opcode, so the message also shows the byte after it.
        return Table[index] ?? throw new FieldScriptException("opcode has no table row", pc, index, Bytes(code, pc, 2));
    }

    /// <summary>
    /// Decode one instruction. Rows without an authored length use DynamicLength, which only
    /// returns a length for an operand shape the retail interpreter settles at run time (the
    /// byte-mode value selects among the constants below, and an undecidable case is refused
    /// rather than guessed).
    /// </summary>
    public static FieldInstruction Decode(System.ReadOnlySpan<byte> code, int pc)
    {
        // At has already done the bounds check and the prefix handling, and it throws for any byte
        // sequence it cannot map, so from here on info is an authored row.
        OpcodeInfo info = At(code, pc);
        // An Unknown flow forces length 0 whatever the row says, which sends the row to
        // DynamicLength. None of the Unknown codes (for example 0xd1, 0x100 or 0x178) has a case
        // there, so Decode throws for each of them. All other rows keep their authored length.
        int length = info.Flow == OpcodeFlow.Unknown ? 0 : info.Length;
        // Zero, or a negative value if a row ever held one, means the size depends on the
        // operands. Each of the nine Next rows authored with length 0 (0x10, 0x11, 0x57, 0x127,
        // 0x15c, 0x177, 0x1b0, 0x1d4 and 0x1dd) has a case in DynamicLength.
        if (length <= 0)
            length = DynamicLength(info, code, pc);
        // The whole instruction must fit: pc + length may equal code.Length but must not exceed
        // it. Example: with 20 bytes of code, a 9-byte instruction at pc 12 would end at 21 > 20,
        // so it throws and shows the 8 bytes that remain. Passing this check is what lets Target
        // read a target operand inside the instruction without running past the span.
        if (pc + length > code.Length)
            throw new FieldScriptException($"instruction of {length} bytes runs past the code end 0x{code.Length:x}", pc, info.Code, Bytes(code, pc, code.Length - pc));
        // The result carries the pc, the row and the resolved length; pc + length is the offset
        // just past this instruction. Branch and call addresses are not decoded here but read on
        // demand by Target.
        return new FieldInstruction(pc, info, length);
    }

    /// <summary>
    /// Works out the size of an operand-dependent instruction from two bytes: mode at pc + 1 and
    /// second at pc + 2. For the single-byte opcodes 0x10, 0x11 and 0x57 the selector is mode. For
    /// fe rows, pc + 1 holds the sub-opcode, so their selector is second. Returned lengths count
    /// from the first opcode byte, fe included. A code with no case, or a selector value its case
    /// does not cover, yields 0 and ends in an exception, so a size is never guessed.
    /// </summary>
    private static int DynamicLength(OpcodeInfo info, System.ReadOnlySpan<byte> code, int pc)
    {
        // Both selector bytes are read unconditionally, so at least three bytes must remain from
        // pc. With code.Length 10, pc 7 passes (9 < 10) but pc 8 throws. This holds even for
        // layouts whose result would be only 2 bytes long, such as 0x10 with a non-zero mode.
        if (pc + 2 >= code.Length)
            throw new FieldScriptException("truncated mode operand", pc, info.Code, Bytes(code, pc, code.Length - pc));
        // For 0x10 and 0x11, a zero here selects the 9-byte form and any other value selects the
        // short one. For 0x57 only the low two bits matter.
        int mode = code[pc + 1];
        // The selector for the fe rows; the three single-byte cases ignore it.
        int second = code[pc + 2];
        // Worked cases: 0x10 with bytes 10 00 gives 9 and 10 05 gives 2; 0x11 gives 9 or 4 the
        // same way; 0x57 with mode 0x07 (0x07 & 3 = 3) gives 2 and with mode 0x04 gives 11. For fe
        // rows: fe 77 01 gives 12, fe 77 00 or 02 gives 3; fe dd 02/03 gives 3, 00/01 gives 7; fe
        // 27 00 gives 5, 01..03 give 3; fe b0 01 gives 3 and any other value 7; fe d4 01/03 give
        // 11, 00/02 give 3; fe 5c 02 gives 5, 00/01 give 3. Any other selector gives 0.
        int length = info.Code switch
        {
            0x10 => mode == 0 ? 9 : 2,
            0x11 => mode == 0 ? 9 : 4,
            0x57 => (mode & 3) == 3 ? 2 : 11,
            0x177 => second == 1 ? 12 : (second == 0 || second == 2 ? 3 : 0),
            0x1dd => second == 2 || second == 3 ? 3 : (second == 0 || second == 1 ? 7 : 0),
            0x127 => second == 0 ? 5 : (second == 1 || second == 2 || second == 3 ? 3 : 0),
            0x1b0 => second == 1 ? 3 : 7,
            0x1d4 => second == 1 || second == 3 ? 11 : (second == 0 || second == 2 ? 3 : 0),
            0x15c => second == 2 ? 5 : (second == 0 || second == 1 ? 3 : 0),
            _ => 0,
        };
        // Every length the switch can produce is at least 2, so a zero means the selector matched
        // no known layout. The caller, Decode, still checks the returned length against the end of
        // the code.
        if (length > 0)
            return length;
        // Refuses rather than guesses. The handler address in the message identifies the row, and
        // up to 12 bytes from pc are shown, fewer when the code ends sooner. Every Unknown row
        // ends here, as do in-range codes whose selector falls outside their case, for example fe
        // 77 05 or fe dd 04.
        throw new FieldScriptException($"operand layout not established from retail (handler {info.Handler:x8})", pc, info.Code,
            Bytes(code, pc, System.Math.Min(12, code.Length - pc)));
    }

    /// <summary>
    /// The branch or call target the instruction names, or -1 when it names none.
    /// </summary>
    public static int Target(System.ReadOnlySpan<byte> code, FieldInstruction instruction)
    {
        // Rows that name a target carry the operand offset from the first opcode byte, fe
        // included; Stop, Return and Next rows carry -1. The slice starts at pc + offset and the
        // u16 is read little-endian, so bytes 34 12 give 0x1234. In every shown row with an
        // offset, offset + 2 is within its length, and Decode has checked that the length fits, so
        // the read stays in range. Example: opcode 02 at pc 0x40 reads its target from 0x46 and
        // 0x47.
        if (instruction.Opcode.TargetOffset >= 0)
            return BinaryPrimitives.ReadUInt16LittleEndian(code[(instruction.Pc + instruction.Opcode.TargetOffset)..]);
        // -1 cannot be confused with a real target, since a read u16 is always 0..65535.
        return -1;
    }

    /// <summary>
    /// Formats count bytes from pc as hex through BramezoBinary.HexBytes, for the exception
    /// messages raised by At, Decode and DynamicLength.
    /// </summary>
    public static string Bytes(System.ReadOnlySpan<byte> code, int pc, int count)
    {
        // Callers in this class pass 1, 2, code.Length - pc or at most 12 bytes. This method does
        // no clamping of its own, so the count it gets is the count it forwards.
        return BramezoBinary.HexBytes(code, pc, count);
    }
}
