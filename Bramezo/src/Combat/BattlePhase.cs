/*
 * Byte-backed battle phases, implicitly numbered from Initializing 0 to Escaped 7.
 */
namespace Bramezo.Combat;

public enum BattlePhase : byte
{
    Initializing,
    Waiting,
    Player,
    Enemy,
    PlayerEnd,
    Defeat,
    Victory,
    Escaped
}
