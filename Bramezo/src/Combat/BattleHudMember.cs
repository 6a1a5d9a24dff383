/*
 * Holds one party slot's HUD values: presence, character, mount, hit points, AP stock, fuel,
 * readiness and status.
 */
namespace Bramezo.Combat;

public readonly record struct BattleHudMember(
    bool Filled, int Character, bool Mounted, int Selector, long Hp, long MaxHp, long ApStock, long Fuel, long MaxFuel,
    int Readiness, int SavedReadiness, int Status7c = 0, int Status84 = 0, int Status86 = 0, int State = 0, bool Commanding = false);
