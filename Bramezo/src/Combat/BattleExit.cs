/*
 * Byte-backed battle exit outcomes, numbered implicitly from Victory 0 to ScriptedDefeat 3.
 */
namespace Bramezo.Combat;

public enum BattleExit : byte
{
    Victory,
    GameOver,
    Escape,
    ScriptedDefeat
}
