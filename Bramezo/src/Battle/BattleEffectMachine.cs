using System.Collections.Generic;
using System.IO;

using Bramezo.Disc;

namespace Bramezo.Battle;
/// <summary>
/// One effect-VM opcode's static contract, mirrored from the OT scheduler's reads: the
/// exact instruction length (PC advance), where the next instruction is, and whether a
/// second byte selects a nested function on a parameter bound.
/// </summary>
public readonly record struct EffectInstruction(
    int Offset,
    int Opcode,
    int Sub,
    int Length,
    EffectFlow Flow,
    int Target,
    int Child);

/// <summary>
/// Static decoding only: nothing here runs an effect, it just maps the bytecode so every reachable
/// instruction is validated up front.
/// </summary>
public static class BattleEffectDecoder
{
    /// <summary>800c4424: the cursor is the header plus its own 16-bit displacement at +2.</summary>
    public static int ProgramOf(byte[] bank, int header)
    {
        // The unsigned cast makes a negative header fail too, and the bound keeps header+2 and
        // header+3 readable; a bank under 4 bytes rejects every header.
        if ((uint)header > bank.Length - 4)
            throw new InvalidDataException($"Effect header 0x{header:x} is outside the {bank.Length}-byte bank.");

        // The displacement is read unsigned, so the cursor never lands before header+2; e.g.
        // header 0x100 with bytes 10 00 at +2 gives 0x112.
        return header + 2 + (bank[header + 2] | (bank[header + 3] << 8));
    }

    /// <summary>
    /// Decode one instruction's static contract. Sub-opcode bytes are validated against
    /// 800b3f04's <c>&lt;= 0x6b</c> bound; the defined-opcode dispatch itself is the
    /// caller's job.
    /// </summary>
    public static EffectInstruction Decode(byte[] bank, int at)
    {
        // Only reached after the range and length checks below, so its reads stay inside the bank.
        short S16(int offset) => (short)(bank[at + offset] | (bank[at + offset + 1] << 8));

        // The unsigned cast also rejects a negative offset.
        if ((uint)at >= bank.Length)
            throw new InvalidDataException($"Effect instruction at 0x{at:x} is outside the {bank.Length}-byte bank.");

        int opcode = bank[at];
        if (opcode is >= 0x40 and < 0x80)
            // 800c11cc jumps 0x40..0x7f to the service that draws wait 0,2,4..2e,
            // which reads s6 before this opcode's own decoder writes it.
            throw new InvalidDataException(
                $"Effect opcode 0x{opcode:x2} at 0x{at:x}: 800c11cc draws 40..7f with an unset duration register (s6); not a defined instruction.");

        int length = BattleEffectOpcodes.Length(opcode);
        if (at + length > bank.Length)
            throw new InvalidDataException($"Effect opcode 0x{opcode:x2} at 0x{at:x} ({length} bytes) runs past the bank.");

        // -1 marks an opcode with no sub-opcode byte.
        int sub = BattleEffectOpcodes.IsSubPrefix(opcode) ? bank[at + 1] : -1;
        // Zero is rejected as well as anything above 0x6b.
        if (sub >= 0 && (sub < 1 || sub > 0x6b))
            throw new InvalidDataException(
                $"Effect sub-opcode 0x{opcode:x2} 0x{sub:x2} at 0x{at:x} is outside 800b3f04's 1..6b.");

        var flow = BattleEffectOpcodes.Flow(opcode);
        // Every target displacement is signed and measured from the instruction's own
        // first byte.
        int Displacement(int operand) => at + S16(operand);
        // -1 means no target; e.g. an instruction at 0x200 with displacement -0x10 targets 0x1f0.
        int target = flow switch
        {
            EffectFlow.Jump or EffectFlow.Call or EffectFlow.Loop or EffectFlow.Callback
                => Displacement(1),
            // basic branches consume only the S16 displacement;
            // 0xfa prepends its subopcode byte.
            EffectFlow.Branch => Displacement(opcode == 0xfa ? 2 : 1),
            _ => -1,
        };

        // The spawned effect's header: Cast's displacement is measured from the byte after
        // the opcode, Termination's from the opcode itself.
        int child = opcode switch
        {
            0xe0 => at + 1 + S16(1), // Cast
            0xe3 => Displacement(1), // Termination
            _ => -1,
        };

        return new EffectInstruction(at, opcode, sub, length, flow, target, child);
    }

    /// <summary>
    /// Decode every instruction reachable from the given headers, following control-flow
    /// targets and spawned effects' entry points.
    /// </summary>
    public static SortedDictionary<int, EffectInstruction> Reachable(byte[] bank, IEnumerable<int> headers, ISet<int>? children = null)
    {
        // Keyed by offset, so results come out in bank order, and the map doubles as the visited
        // set.
        var decoded = new SortedDictionary<int, EffectInstruction>();
        // A header spawned from several places, or from inside its own effect, is queued only
        // once.
        var seenHeaders = new HashSet<int>();
        // Visiting order does not matter because the result is sorted.
        var todo = new Stack<int>();

        void Header(int header)
        {
            if (seenHeaders.Add(header))
                todo.Push(ProgramOf(bank, header));
        }

        foreach (int header in headers)
            Header(header);

        while (todo.Count > 0)
        {
            int pc = todo.Pop();
            // Stops on reaching decoded code, so loops and merging paths terminate.
            while (!decoded.ContainsKey(pc))
            {
                // Malformed bytecode throws here and no partial map is returned.
                var instruction = Decode(bank, pc);
                decoded[pc] = instruction;

                // 801c2634: the loop body lives ahead of the B0 header, so the decoder
                // must visit the displaced block, not skip it.
                if (instruction.Target >= 0)
                    todo.Push(instruction.Target);

                if (instruction.Child >= 0)
                {
                    // Every spawned header is recorded, including ones already queued.
                    children?.Add(instruction.Child);
                    Header(instruction.Child);
                }

                // These flows do not fall through, so code after them is decoded only if another
                // path reaches it.
                if (instruction.Flow is EffectFlow.Jump or EffectFlow.Return or EffectFlow.Call
                    or EffectFlow.Loop or EffectFlow.Callback
                    || instruction.Opcode is 0x80 or 0x8e or 0x8f)
                    break;

                // Every other flow falls through to the next instruction.
                pc += instruction.Length;
            }
        }

        return decoded;
    }
}
