namespace Bramezo.Battle;

/// <summary>What the interpreter knows about one opcode: its handler address, byte length and flow.</summary>
public readonly record struct GearOpcodeInfo(int Opcode, uint Handler, int Length, GearFlow Flow);

/// <summary>
/// The bytecode interpreter every gear model runs through: the two-byte opcode
/// set the per-animation programs are written in, with each opcode's handler,
/// length and control flow.
/// </summary>
public static class GearProgramOpcodes {
    /// <summary>The address of the interpreter routine.</summary>
    public const uint Interpreter = 0x800ab0d4;
    /// <summary>The address of the opcode dispatch table.</summary>
    public const uint DispatchTable = 0x8007056c;
    /// <summary>The number of defined opcodes, 00 through 75.</summary>
    public const int Count = 118;
    /// <summary>
    /// Only the opcodes listed change control flow. Every other opcode, 0x14 included, falls
    /// through by its length; the 14 fd ending is decided in Decode.
    /// </summary>
    static GearFlow FlowOf(int op) => op switch {
        0x00 => GearFlow.Stop,
        0x01 or 0x22 or 0x28 or 0x29 or 0x2a or 0x2b or 0x2c or 0x2d => GearFlow.Wait,
        0x16 or 0x17 or 0x74 => GearFlow.End,
        0x32 => GearFlow.Jump,
        0x34 or 0x35 or 0x3e or 0x5c or 0x70 or 0x75 => GearFlow.Branch,
        0x63 => GearFlow.Call,
        _ => GearFlow.Next,
    };

    /// <summary>The handler address of each opcode.</summary>
    static readonly uint[] Handlers = {
        0x800ab114, 0x800ab11c, 0x800ab180, 0x800ab1b0, 0x800ab1fc, 0x800ab284,
        0x800ab44c, 0x800ab45c, 0x800ab46c, 0x800ab484, 0x800ab49c, 0x800ab4b8,
        0x800ab520, 0x800ab554, 0x800ab570, 0x800ab58c, 0x800ab5b0, 0x800ab5d4,
        0x800ab678, 0x800ab704, 0x800ab778, 0x800ab898, 0x800abb48, 0x800abbb8,
        0x800abbcc, 0x800abbf8, 0x800abc08, 0x800abccc, 0x800abefc, 0x800abf2c,
        0x800abfec, 0x800abff4, 0x800ac030, 0x800ac058, 0x800ac088, 0x800ac154,
        0x800ac184, 0x800ac194, 0x800ac4a8, 0x800ac520, 0x800ac560, 0x800ac560,
        0x800ac660, 0x800ac684, 0x800ac6a8, 0x800ac6a8, 0x800ac758, 0x800ac794,
        0x800ac7ac, 0x800ac7b8, 0x800ac80c, 0x800ac818, 0x800ac838, 0x800ac85c,
        0x800ac880, 0x800ac8c0, 0x800ac8f0, 0x800ac930, 0x800ac984, 0x800ac9d4,
        0x800aca04, 0x800aca3c, 0x800acaa0, 0x800acbcc, 0x800acbdc, 0x800acc24,
        0x800acc98, 0x800acc98, 0x800acd64, 0x800acd8c, 0x800acdcc, 0x800acdf4,
        0x800ace34, 0x800ace3c, 0x800ace70, 0x800ad020, 0x800ad048, 0x800ad088,
        0x800ad0b0, 0x800ad0f0, 0x800ad230, 0x800ad25c, 0x800ad2bc, 0x800ad2fc,
        0x800ad338, 0x800ad370, 0x800ad3a8, 0x800ad3c0, 0x800ad3f0, 0x800ad424,
        0x800ad468, 0x800ad4ac, 0x800ad550, 0x800ad5a0, 0x800ad5d4, 0x800ad5e8,
        0x800ad5fc, 0x800ad660, 0x800ad68c, 0x800ad6dc, 0x800ad714, 0x800ad724,
        0x800ad724, 0x800ad990, 0x800adbf4, 0x800adc9c, 0x800adcf0, 0x800add04,
        0x800add34, 0x800add4c, 0x800add58, 0x800adda8, 0x800addcc, 0x800addf8,
        0x800ade1c, 0x800ade38, 0x800ade50, 0x800ade60,
    };

    /// <summary>The byte length of each opcode with its operands.</summary>
    static readonly byte[] Lengths = {
        0x02, 0x04, 0x02, 0x02, 0x04, 0x02, 0x02, 0x02, 0x02, 0x02, 0x02, 0x02,
        0x02, 0x02, 0x02, 0x02, 0x02, 0x04, 0x04, 0x06, 0x04, 0x04, 0x02, 0x02,
        0x04, 0x02, 0x0e, 0x20, 0x02, 0x14, 0x02, 0x02, 0x02, 0x02, 0x04, 0x04,
        0x02, 0x0a, 0x02, 0x02, 0x04, 0x04, 0x02, 0x02, 0x08, 0x08, 0x04, 0x02,
        0x04, 0x04, 0x04, 0x04, 0x04, 0x04, 0x06, 0x04, 0x04, 0x04, 0x02, 0x04,
        0x04, 0x02, 0x04, 0x02, 0x08, 0x08, 0x02, 0x02, 0x08, 0x08, 0x08, 0x08,
        0x02, 0x08, 0x02, 0x08, 0x08, 0x08, 0x08, 0x02, 0x08, 0x02, 0x0a, 0x02,
        0x04, 0x04, 0x04, 0x02, 0x02, 0x02, 0x02, 0x02, 0x04, 0x04, 0x04, 0x04,
        0x02, 0x04, 0x0a, 0x04, 0x04, 0x08, 0x08, 0x0a, 0x02, 0x02, 0x02, 0x04,
        0x02, 0x02, 0x04, 0x02, 0x04, 0x04, 0x02, 0x02, 0x02, 0x04,
    };

    /// <summary>
    /// Everything the dispatcher knows about opcode
    /// <paramref name="opcode"/>: its handler, the bytes a step consumes from the
    /// program, and how control continues. Opcodes outside the table get a fixed
    /// sentinel handler, no length, and stop.
    /// </summary>
    public static GearOpcodeInfo Info(int opcode) => opcode is < 0 or >= Count
        ? new(opcode, 0x800adeb4, 0, GearFlow.Stop)
        : new(opcode, Handlers[opcode], Lengths[opcode], FlowOf(opcode));
}

/// <summary>One instruction of a gear program, decoded from its bytes.</summary>
public readonly record struct GearInstruction(
	int Offset, int Opcode, int Argument, int Length, GearFlow Flow, int Target) {
	/// <summary>The little-endian halfword operand <paramref name="n"/> following the opcode and argument.</summary>
	public ushort Word(System.ReadOnlySpan<byte> program, int n) =>
		(ushort)(program[Offset + 2 + n * 2] | (program[Offset + 3 + n * 2] << 8));
}

/// <summary>
/// Decoder for the per-animation gear programs.
/// </summary>
public static class GearProgramDecoder {
	/// <summary>
	/// Decodes the instruction at <paramref name="at"/>. Jumps, branches and calls
	/// carry a signed 16-bit target relative to the instruction.
	/// </summary>
	public static GearInstruction Decode(System.ReadOnlySpan<byte> program, int at) {
		// Every instruction needs at least its opcode and argument bytes, even one whose opcode
		// has no table entry.
		if(at < 0 || at + 2 > program.Length) {
			throw new System.IO.InvalidDataException(
				$"Gear program instruction at 0x{at:x} is outside the {program.Length}-byte program.");
		}

		int opcode = program[at], argument = program[at + 1];
		var info = GearProgramOpcodes.Info(opcode);
		// Info gives opcodes past the table a length of 0. Counting 2 here keeps the bounds check
		// covering the two bytes just read.
		int length = info.Opcode >= GearProgramOpcodes.Count ? 2 : info.Length;
		// For example, opcode 0x1b is 0x20 bytes long, so at offset 0x10 it needs a program of at
		// least 0x30 bytes.
		if(at + length > program.Length) {
			throw new System.IO.InvalidDataException(
				$"Gear program opcode 0x{opcode:x2} at 0x{at:x} ({length} bytes) runs past the " +
				$"{program.Length}-byte program.");
		}

		int target = -1;
		// This is checked before any target is read, so 14 fd never carries a target and always
		// ends the walk.
		if(opcode == 0x14 && argument == 0xfd) {
			// 14 fd ends the program.
			return new GearInstruction(at, opcode, argument, length, GearFlow.End, -1);
		}

		if(info.Flow is GearFlow.Jump or GearFlow.Branch or GearFlow.Call) {
			// Every jump, branch and call opcode is 4 bytes long, so the length check above
			// already covers these operand bytes. The offset is signed and counts from the
			// instruction's start: fc ff at 0x40 targets 0x3c.
			target = at + (short)(program[at + 2] | (program[at + 3] << 8));
		}

		return new GearInstruction(at, opcode, argument, length, info.Flow, target);
	}

	/// <summary>
	/// Decodes a program from <paramref name="entry"/>, following its branches and calls,
	/// and returns the reachable instructions in offset order. Fails on the first
	/// branch that leaves the program.
	/// </summary>
	public static System.Collections.Generic.SortedDictionary<int, GearInstruction> Reachable(
		System.ReadOnlySpan<byte> program, int entry = 0) {
		// Keyed by offset, the map returns instructions in offset order and also marks what is
		// already decoded.
		var found = new System.Collections.Generic.SortedDictionary<int, GearInstruction>();
		var work = new System.Collections.Generic.Stack<int>();
		work.Push(entry);
		while(work.Count > 0) {
			int at = work.Pop();
			// Reaching an offset that is already decoded ends this path, so loops and shared tails
			// are decoded once.
			while(!found.ContainsKey(at)) {
				var instruction = Decode(program, at);
				found[at] = instruction;
				// A target of -1 marks an instruction that has none.
				if(instruction.Target >= 0) {
					if(instruction.Target >= program.Length) {
						throw new System.IO.InvalidDataException(
							$"Gear program opcode 0x{instruction.Opcode:x2} at 0x{at:x} targets " +
							$"0x{instruction.Target:x}, outside the program.");
					}
					// The target is queued while this path carries on, so a branch or call covers
					// both its target and its fall-through.
					work.Push(instruction.Target);
				}
				// Stop, Jump and End never fall through. Wait, Branch, Call and Next go on to the
				// following instruction.
				if(instruction.Flow is GearFlow.Stop or GearFlow.Jump or GearFlow.End) {
					break;
				}

				// Opcodes past the table have no known length to continue from.
				if(instruction.Opcode >= GearProgramOpcodes.Count) {
					break;
				}

				at += instruction.Length;
			}
		}

		return found;
	}
}
