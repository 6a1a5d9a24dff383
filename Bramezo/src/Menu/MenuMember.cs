/*
 * Immutable party member stats: HP, EP, levels and experience needed.
 */
namespace Bramezo.Menu;

public readonly record struct MenuMember(int Character, int Hp, int MaxHp, int Ep, int MaxEp,
	int Level, int EtherLevel, uint ExpToNext, uint EtherExpToNext);
