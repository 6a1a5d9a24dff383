/*
 * Per-stat integer changes, plus physical and ether level counts.
 */
namespace Bramezo.Combat;

public struct BattleGrowthDelta
{
    public int MaxHp, MaxEp, Attack, Defence, Hit, Evade, Ether, EtherDefence, Agility;
    public int PhysicalLevels, EtherLevels;
}
