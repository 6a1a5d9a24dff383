/*
 * Turns a finished round into a result code. A win gives 1 to 3 according to the player's
 * remaining hitpoints. A loss gives 129 to 136, checking in turn whether any shot was fired,
 * overheat damage against fractions of the player's maximum, and the opponent's remaining
 * hitpoints. The first test that holds decides the code.
 */
namespace Bramezo.Battling;


/// <summary>A finished round's figures.</summary>
public readonly record struct BattlingRoundTally(
    short PlayerHp,
    short PlayerMaxHp,
    short OpponentHp,
    short OpponentMaxHp,
    int ShotOverheatDamage,
    int BoostOverheatDamage,
    int AttackPresses,
    int ShotsFired);

/// <summary>The round rules of battling.</summary>
public static class BattlingRules
{
    /// <summary>Whether hitpoints are strictly above numerator / 255 of a battler's maximum.</summary>
    public static bool HpAbove(short hp, short maxHp, int numerator)
        => maxHp * numerator / 255 < hp;

    /// <summary>The outcome a round's tally settles to.</summary>
    public static byte RoundResult(bool playerWon, in BattlingRoundTally tally)
    {
        if (playerWon)
        {
            // Integer division rounds the threshold down: with a maximum of 1000, 224000 / 255 =
            // 878, so 879 hitpoints give 2.
            if (HpAbove(tally.PlayerHp, tally.PlayerMaxHp, 224))
            {
                return 2;
            }

            return HpAbove(tally.PlayerHp, tally.PlayerMaxHp, 16) ? (byte)1 : (byte)3;
        }

        if (tally.ShotsFired == 0)
        {
            return tally.AttackPresses != 0 ? (byte)130 : (byte)136;
        }

        // Both overheat thresholds scale with the player's maximum: with a maximum of 1000, 176000
        // / 255 = 690, so 691 shot damage gives 131.
        if ((tally.PlayerMaxHp * 176) / 255 < tally.ShotOverheatDamage)
        {
            return 131;
        }

        if ((tally.PlayerMaxHp * 160) / 255 < tally.BoostOverheatDamage)
        {
            return 132;
        }

        if ((tally.PlayerMaxHp * 176) / 255 < tally.BoostOverheatDamage + tally.ShotOverheatDamage)
        {
            return 133;
        }

        if (HpAbove(tally.OpponentHp, tally.OpponentMaxHp, 224))
        {
            return 134;
        }

        return HpAbove(tally.OpponentHp, tally.OpponentMaxHp, 16) ? (byte)129 : (byte)135;
    }
}
