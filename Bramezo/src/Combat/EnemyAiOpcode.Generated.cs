/*
 * Holds one enemy AI opcode's byte code, kind, two values and cursor flag; Name prints the code as
 * two hex digits.
 */
namespace Bramezo.Combat;

public sealed record EnemyAiOpcode(
    int Code,
    EnemyAiOpcodeKind Kind,
    uint Thunk,
    uint Function,
    bool ReturnsCursor)
{
    public const int Length = 4;

    public string Name => $"{Code:x2}";
}
