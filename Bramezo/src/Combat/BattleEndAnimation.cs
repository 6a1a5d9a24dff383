/*
 * Byte-backed end animations, implicitly numbered from Victory 0 to Escape 2.
 */
namespace Bramezo.Combat;

public enum BattleEndAnimation : byte
{
    Victory,
    None,
    Escape
}
