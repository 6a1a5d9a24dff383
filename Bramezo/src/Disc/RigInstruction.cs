namespace Bramezo.Disc;

/// <summary>One stored instruction of an actor rig's bytecode.</summary>
public readonly record struct RigInstruction(int Offset, int Opcode, int Argument, byte[] Operands);
