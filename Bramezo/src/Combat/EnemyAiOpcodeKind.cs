/*
 * Two opcode kinds, Command 0 and Clause 1, stored as int.
 */
namespace Bramezo.Combat;

public enum EnemyAiOpcodeKind : int { Command = 0, Clause = 1 }
