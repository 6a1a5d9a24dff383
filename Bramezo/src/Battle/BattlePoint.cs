/*
 * Three 16-bit coordinates as a value type, compared member by member.
 */
namespace Bramezo.Battle;

public record struct BattlePoint(short X, short Y, short Z);
