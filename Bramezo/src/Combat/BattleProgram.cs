/*
 * Byte-backed battle program kinds; None is 0, so an unset field reads as None.
 */
namespace Bramezo.Combat;

public enum BattleProgram : byte
{
    None,
    Turn,
    EndTurn,
    Reaction,
    PlayerApproach,
    PlayerAttack,
    PlayerMove,
    PlayerReturn,
    PlayerItem,
    PlayerTechnique,
    PlayerCombo
}
