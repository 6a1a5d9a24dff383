/*
 * Holds the attack arithmetic shared by Gear and on-foot combat, together with Gear status
 * handling, turn-end recovery, fuel and ammunition, attack levels, battle items, enemy reaction
 * publishing and automatic party turns. A Gear attack runs GearHit, Offence and Defence, adjusts
 * both sides in ElementModifier and by status bits, then RolledAmount. The hit kind chooses the
 * damage packet type, and an optional GearStatus rider follows. Results go into battle.Damage
 * packets that ClearDamage resets and ApplyDamage child commands flush. Item transactions chain
 * child commands in a fixed order: one effect per target, then consumption, then the damage flush.
 */
using System;
using CalnoDex.Combat;

namespace Bramezo.Combat;

public sealed partial class XenogearsCombatRules
{
    /// <summary>
    /// Returns false with an error only on a zero max-HP tenth or an unsupported component
    /// selector. Offence first comes from attack or engine output, traits are added according to
    /// PowerMode, and party commands finally gain the target-weakness boosts.
    /// </summary>
    static bool Offence(
        in CombatCommand arguments,
        BattleParticipant attacker,
        BattleParticipant target,
        out int offence,
        out string error)
    {
        CharacterState a = attacker.Character;
        CharacterState t = target.Character;
        GearState g = a.Gear;
        error = null;
        offence = 0;
        bool exchange =
            (arguments.AttackFlags & 0x100) != 0;

        int aStatusAfter =
            a.Status84 | a.Status86;
        int aStatusBefore =
            a.Status88 | a.Status8a;
        int aStatusEther =
            a.Status8c | a.Status8e;

        // The roll factor starts at 4 (×1). Attacker Status84|86 bit 0x2000 adds one and Status7c
        // bit 0x200 takes one away.
        int rollFactor = 4;
        if ((aStatusAfter & 0x2000) != 0)
            ++rollFactor;
        if ((a.Status7c & 0x200) != 0)
            --rollFactor;

        // A non-exchange on-foot attacker with bit 0x400 gains 10 − HP/(max/10). With max 1000 and
        // HP 250 that adds 8, a factor of 12, so attack is tripled. A max HP under 10 makes the
        // divisor 0 and fails the call.
        if (!exchange && !attacker.Mounted && (aStatusAfter & 0x400) != 0)
        {
            int hundredth = (int)a.CombatMaxHp / 10;
            if (hundredth == 0)
            {
                error = "Integer division by zero.";
                return false;
            }
            rollFactor += 10 - (int)a.Hp / hundredth;
        }

        // Mounted: engine output × (power scale + 2 when Gear status bit 0x1000 is set). On foot:
        // attack × the factor's low byte / 4, so attack 80 with factor 5 gives 100. The power
        // scale can throw for a party Gear that lacks attribute 74h.
        offence = attacker.Mounted
            ? g.EngineOutput *
                (GearPowerScale(attacker) +
                    (((g.Status80 | g.Status82) & 0x1000) is 0
                    ? 0
                    : 2))
            : a.CombatAttack * (rollFactor & 0xFF) / 4;

        // Flag 0x20 zeroes only the base; traits can still add to it.
        if ((arguments.AttackFlags & 0x20) != 0)
            offence = 0;

        int components = arguments.PowerComponents;
        int trait = 0;

        if (components != 0)
        {
            // Physical modes (0, or 2 without exchange) refuse bit 0x08 on foot, and 0x08 or 0x10
            // when mounted, before any trait is summed.
            if ((arguments.PowerMode == 0
                || (arguments.PowerMode == 2 && !exchange))
                && (components & (attacker.Mounted
                    ? 24
                    : 8)) != 0)
            {
                error = "Unsupported physical power component selector.";
                return false;
            }

            // Bits 0x80, 0x40 and 0x20 take the Gear's traits when mounted; 0x10 always takes the
            // character's fourth trait. Ether status bit 0x1 adds half, so 20 + 10 gives 45.
            if ((components & 0x80) != 0)
                trait += attacker.Mounted ? g.PowerTrait0 : a.PowerTrait0;
            if ((components & 0x40) != 0)
                trait += attacker.Mounted ? g.PowerTrait1 : a.PowerTrait1;
            if ((components & 0x20) != 0)
                trait += attacker.Mounted ? g.PowerTrait2 : a.PowerTrait2;
            if ((components & 0x10) != 0)
                trait += a.PowerTrait3;
            if ((aStatusEther & 1) != 0)
                trait += trait / 2;

        }

        // Mode 1 is Ether based. Offence becomes combat Ether, and under exchange it is scaled by
        // a factor from Status88|8a 0x8000 (+1) and Status80 0x400 (−1), then doubled with 0x2000.
        // Traits are dropped.
        if (arguments.PowerMode == 1)
        {
            rollFactor = 4;
            if ((aStatusBefore & 0x8000) != 0)
                ++rollFactor;
            if ((a.Status80 & 0x0400) != 0)
                --rollFactor;
            offence = a.CombatEther;
            if (exchange)
            {
                offence = offence * (rollFactor & 0xFF) / 4 *
                    ((aStatusBefore & 0x2000) is 0 ? 1 : 2);
            }
            trait = 0;
        }
        else if (arguments.PowerMode == 2)
        {
            // Loadout 4 keeps 60% of the trait, so 45 becomes 27.
            if (a.CommandLoadout == 4)
                trait = (trait & 0xFFFF) * 6 / 10;

            // Exchange in mode 2 ignores physical offence and traits. Ether 100 with factor 5
            // gives 125, doubled by 0x2000 to 250, and power 30 makes it 250 × 30 / 20 = 375.
            if (exchange)
            {
                rollFactor = 4;
                if ((aStatusBefore & 0x8000) != 0)
                    ++rollFactor;
                if ((a.Status80 & 0x0400) != 0)
                    --rollFactor;

                int equation =
                    (a.CombatEther & 0xFFFF) * (rollFactor & 0xFF) / 4;

                if ((aStatusBefore & 0x2000) != 0)
                    equation = (equation & 0xFFFF) * 2;

                offence = (ushort)((equation & 0xFFFF) * arguments.Power / 20);
            }
            else
            {
                // The addition binds before the mask: (100 + 27) & 0xFFFF at power 40 gives 254.
                offence =
                    (ushort)
                    ((offence + trait & 0xFFFF) * arguments.Power / 20);
            }
        }
        else
        {
            // Any other mode adds the trait unscaled and keeps 16 bits.
            offence = (ushort)(offence + trait);
        }

        // Only party commands get the weakness boosts below.
        if (!arguments.Party)
            return true;

        // Each boost adds a quarter of the current value, so two compound: 100 becomes 125, then
        // 156. Element 32 gives one step when target Status38 has 32 and a second when it has both
        // 32 and 64. Loadout 10 adds a fifth, and element 16 against Status38 16 always gives two
        // steps.
        if ((arguments.Element & 32) != 0)
        {
            if ((t.Status38 & 32) != 0)
                offence = (ushort)(offence + (offence >> 2));
            if ((t.Status38 & 96) == 96)
                offence = (ushort)(offence + (offence >> 2));
        }
        if (a.CommandLoadout == 10)
            offence = (ushort)(offence + offence / 5);
        if ((arguments.Element & 16) != 0
            && (t.Status38 & 16) != 0)
        {
            offence = (ushort)(offence + (offence >> 2));
            offence = (ushort)(offence + (offence >> 2));
        }

        return true;
    }

    static int Defence(
        BattleState battle,
        in CombatCommand arguments,
        BattleParticipant target)
    {
        CharacterState t = target.Character;
        bool exchange =
            (arguments.AttackFlags & 0x100) != 0;

        // The base is the Gear's armour when mounted, otherwise defence plus armour. A
        // non-exchange on-foot target with Status84|86 bit 0x100 gets defence × 3/2 instead.
        // Defence mode 1 replaces everything with Ether defence × 2/2, or × 3/2 under exchange
        // with Status88|8a 0x4000.
        int result = target.Mounted
            ? GearArmour(target)
            : t.CombatDefence + t.Armour;
        if (!exchange
            && !target.Mounted
            && ((t.Status84 | t.Status86) & 0x100) != 0)
        {
            result = t.CombatDefence * 3 / 2 + t.Armour;
        }
        if (arguments.DefenceMode is 1)
        {
            result = t.CombatEtherDefence *
                (exchange && ((t.Status88 | t.Status8a) & 0x4000) != 0
                    ? 3
                    : 2) /
                2;
        }
        result = (ushort)result;

        // Counts filled party members with Status7c bit 0x8000. Only on-foot targets are scaled by
        // that count through Status32 bits, applied in order with 16-bit truncation. With one such
        // member and defence 100, bit 4 gives 75 (without exchange) and bit 2 gives 150 (without
        // exchange). Bit 1 multiplies by the same (count + 2)/2, with or without exchange.
        int pilots = 0;
        for (int slot = 0; slot < 3; ++slot)
            if (battle[slot].Filled
                && (battle[slot].Character.Status7c & 0x8000) != 0)
                ++pilots;

        int defenceStatus32 = t.Status32;
        if (!target.Mounted && pilots > 0)
        {
            if (!exchange && (defenceStatus32 & 4) != 0)
                result = (ushort)(result * (4 - pilots) / 4);
            if (!exchange && (defenceStatus32 & 2) != 0)
                result = (ushort)(result * (pilots + 2) / 2);
            if ((defenceStatus32 & 1) != 0)
                result = (ushort)(result * (pilots + 2) / 2);
        }

        return result;
    }

    static void ElementModifier(
        in CombatCommand arguments,
        BattleParticipant attacker,
        BattleParticipant target,
        ref int offence,
        ref int defence,
        ref int hit)
    {
        CharacterState a = attacker.Character;
        CharacterState t = target.Character;
        bool exchange =
            (arguments.AttackFlags & 0x100) != 0;
        // The effective status is the Gear's Status84|86 when mounted, otherwise the character's
        // Status8c|8e. Its top nibble is the attacker's wheel, which supplies the element when the
        // command's low six element bits are empty.
        int attackStatusEffective =
            attacker.Mounted
                ? a.Gear.Status84 | a.Gear.Status86
                : a.Status8c | a.Status8e;
        int targetStatusEffective =
            target.Mounted
                ? t.Gear.Status84 | t.Gear.Status86
                : t.Status8c | t.Status8e;

        int attackWheel = attackStatusEffective >> 12;
        int element =
            (arguments.Element & 63) != 0
                ? arguments.Element & 63
                : attackWheel;

        int guardWheel = (targetStatusEffective >> 8) & 15;
        // The factor is out of 10. A target whose Status38 shares the element gets 15, or 18 with
        // Status38 bit 64, plus 2 when the element also overlaps the attacker's wheel.
        int factor =
            (t.Status38 & element & 63) != 0
                ? ((t.Status38 & 64) != 0
                    ? 18
                    : 15) +
                  ((element & attackWheel) != 0
                    ? 2
                    : 0)
                : 10;

        // Guard wheel bits 8–11 that share the element subtract a step of 3, or 6 with target bit
        // 4. One step is taken under exchange and another with target bit 2. Bit 8 with either
        // step turns the hit into kind 4.
        if ((guardWheel & element) != 0)
        {
            int step =
                (targetStatusEffective & 4) != 0
                    ? 6
                    : 3;

            if (exchange)
            {
                factor -= step;
                if ((targetStatusEffective & 8) != 0)
                    hit = 4;
            }
            if ((targetStatusEffective & 2) != 0)
            {
                factor -= step;
                if ((targetStatusEffective & 8) != 0)
                    hit = 4;
            }
        }
        // Only exact single elements form the opposing pairs 1↔2 and 4↔8, and each adds 3.
        if ((element == 2 && (guardWheel & 1) != 0)
            || (element == 1 && (guardWheel & 2) != 0)
            || (element == 4 && (guardWheel & 8) != 0)
            || (element == 8 && (guardWheel & 4) != 0))
        {
            factor += 3;
        }

        // The factor never drops below 1. With factor 17, offence 200 becomes 340. A factor of 10
        // − 6 − 6 = −2 uses 1, leaving a tenth.
        offence = (ushort)(offence * Math.Max(1, factor)
            / 10);

        // Status32 bit 16 adds a fifth, to offence on the attacker and to defence on the target,
        // after the element factor.
        if ((a.Status32 & 16) != 0)
            offence = (ushort)(offence + offence / 5);
        if ((t.Status32 & 16) != 0)
            defence = (ushort)(defence + defence / 5);
    }

    /// <summary>
    /// Each call uses one value from the world's random sequence, so the order of calls changes the
    /// results.
    /// </summary>
    static int Roll(BramezoWorld world) => world.NextRandom();

    /// <summary>
    /// The Gear hit roll: 1 is a hit, 2 a graze, 3 a miss.
    /// </summary>
    static int GearHit(
        BramezoWorld world, in CombatCommand arguments,
        BattleParticipant attacker, BattleParticipant target, out string error)
    {
        error = null;
        CharacterState a = attacker.Character;
        CharacterState t = target.Character;
        GearState ga = a.Gear;
        GearState gt = t.Gear;
        int flags = arguments.AttackFlags;

        // The fixed outcomes come before any roll. Flag 512 against target Status34 bit 8 misses.
        // Flag 4096, or target Status84|86 bit 256, misses. Target Status7c 0x2000, Status80
        // 0x1000, or flag 0x8000 hits.
        if ((flags & 512) != 0 && (t.Status34 & 8) != 0)
            return 3;
        if ((flags & 4096) != 0 || ((t.Status84 | t.Status86) & 256) != 0)
            return 3;
        if ((t.Status7c & 8192) != 0 || (t.Status80 & 4096) != 0
            || (flags & 32768) != 0)
        {
            return 1;
        }

        // The Gear's aim is added to accuracy only when the primary weapon's ammunition count
        // reads 0.
        int ammunition = world.AmmunitionByte(
            8886 + ga.PrimaryWeaponId);
        int accuracy = a.CombatHit
            + (ammunition == 0 ? GearAim(attacker) : 0);
        int evade = t.CombatEvade;
        int targetAim = GearAim(target);
        // Half of the target Gear's aim, rounded toward zero, is added to evade: 7 adds 3 and −7
        // adds −3.
        if (targetAim != 0)
            evade += (targetAim + (targetAim < 0 ? 1 : 0)) >> 1;
        // A loadout-4 attacker misses when it asks for the primary (0x80) or tertiary (0x20)
        // weapon and that weapon's count is 0.
        if (a.CommandLoadout == 4)
        {
            if ((arguments.PowerComponents & 0x80) != 0 && ammunition == 0)
                return 3;
            if ((arguments.PowerComponents & 0x20) != 0
                && world.AmmunitionByte(
                    8886 + ga.TertiaryWeaponId) == 0)
            {
                return 3;
            }
        }

        // Attacker Gear status 0x800 raises accuracy by half of its signed 16-bit value.
        if (((ga.Status80 | ga.Status82) & 0x800) != 0)
        {
            int positive = (short)accuracy;
            accuracy += (positive + (positive < 0 ? 1 : 0)) >> 1;
        }
        int targetPenalty = (ga.Status7c & 16) != 0 ? 60 : 0;
        int targetBonus = 0;
        // A mounted target may gain half its evade again from Gear bit 0x400 and 30 points of
        // margin from Gear Status7c bit 16. Gear Status7c bits 0xC00 make the attack hit. An
        // on-foot target halves the attacker's accuracy first.
        if (target.Mounted)
        {
            if (((gt.Status80 | gt.Status82) & 0x400) != 0)
            {
                int positive = (short)evade;
                evade += (positive + (positive < 0 ? 1 : 0)) >> 1;
            }
            if ((gt.Status7c & 16) != 0)
                targetBonus = 30;
            if ((gt.Status7c & 0xC00) != 0)
                return 1;
        }
        else
        {
            accuracy = ((short)accuracy + ((short)accuracy < 0 ? 1 : 0)) >> 1;
            if (((t.Status84 | t.Status86) & 0x800) != 0)
            {
                int positive = (short)evade;
                evade += (positive + (positive < 0 ? 1 : 0)) >> 1;
            }
        }

        // EntityFlags bit 1, which Guard sets, uses a single roll: 95 of 100 values graze and the
        // rest hit.
        if ((t.EntityFlags & 1) != 0)
            return Roll(world) % 100 < 95 ? 2 : 1;

        int hitThreshold = accuracy
            + arguments.HitModifier
            - evade;

        // A target with 0x20 or 0x40 uses one roll against 50: under 50 hits, otherwise it misses
        // (0x20) or grazes (0x40). With a threshold of 30, rolls below 80 hit.
        int hitStatus = t.Status84 | t.Status86;
        if ((hitStatus & 0x20) != 0)
        {
            int roll = (short)(Roll(world) % 100 - hitThreshold);
            return roll < 50 ? 1 : 3;
        }
        if ((hitStatus & 0x40) != 0)
        {
            int roll = (short)(Roll(world) % 100 - hitThreshold);
            return roll < 50 ? 1 : 2;
        }

        // The margin is 85 plus the target bonus minus the attacker penalty. A first roll at or
        // above it misses, and a second independent roll at or above it grazes. With threshold 10
        // and margin 85, rolls of 95–99 miss, then the same band grazes; otherwise it hits.
        int countered = (short)(targetBonus + 85 - targetPenalty);
        int waverRoll = (short)(Roll(world) % 100 - hitThreshold);
        if (waverRoll >= countered)
            return 3;
        return (short)(Roll(world) % 100 - hitThreshold) >= countered
            ? 2
            : 1;
    }

    /// <summary>
    /// Applies a Gear status to a mounted target and returns false when refused; the error is set
    /// only for a zero divisor. Timer indices line up with ExpireGearStatus, where timer n uses
    /// StatusTimers[n − 1].
    /// </summary>
    static bool GearStatus(
        BramezoWorld world, BattleParticipant target, ref DamagePacket packet,
        int accuracy, int group, int mask, int duration, out string error)
    {
        error = null;
        if (!target.Mounted)
            return false;

        // The accuracy is read as a signed byte, so 200 counts as −56.
        if ((sbyte)accuracy < Roll(world) % 100)
            return false;

        CharacterState t = target.Character;
        GearState g = t.Gear;
        int[] durations = t.StatusTimers;
        // Only the low byte of the duration and the low 16 bits of the mask are used.
        duration &= 255;
        mask &= 65535;

        // Some requests cancel an existing state instead of applying and return true. Group 0 with
        // bit 0x20 clears Gear Status80 0x8000 and pilot Status84 0x8000. Group 1 cancels the
        // opposing tier pair on Gear Status80, 0x1/0x4 against 0x2/0x8.
        if (group == 0 && (mask & 32) != 0 && (g.Status80 & 0x8000) != 0)
        {
            g.Status80 &= 0x7FFF;
            t.Status84 &= 0x7FFF;
            return true;
        }
        if (group == 1 && (mask & 10) != 0 && (g.Status80 & 5) != 0)
        {
            g.Status80 &= 0xFFFA;
            return true;
        }
        if (group == 1 && (mask & 10) == 0 && (mask & 5) != 0
            && (g.Status80 & 10) != 0)
        {
            g.Status80 &= 0xFFF5;
            return true;
        }

        switch (group)
        {
            case 0:
                // Unlike the character path, any shared bit in Gear Status7e refuses group 0.
                if ((g.Status7e & mask) != 0)
                    return false;
                // Masks 0x200, 0x100, 0x80, 0x20 and 0x10 start timers 0–4, which match Expire
                // timers 1–5. Mask 0x400 sets the pilot's StopTicks instead and marks pilot bit
                // 0x2000. Mask 0x20 also marks pilot bit 0x1000, which Expire timer 4 clears. Any
                // other mask only sets the Gear bit.
                switch (mask)
                {
                    case 0x400:
                        t.StopTicks = duration;
                        g.Status7c &= 0xFBFF;
                        t.Status7c |= 0x2000;
                        break;
                    case 0x1000:
                        g.Status7c &= 0xEFFF;
                        t.Status80 |= 0x2000;
                        break;
                    case 0x200:
                        durations[0] = duration;
                        break;
                    case 0x100:
                        durations[1] = duration;
                        break;
                    case 0x80:
                        durations[2] = duration;
                        break;
                    case 0x20:
                        durations[3] = duration;
                        t.Status7c |= 0x1000;
                        break;
                    case 0x10:
                        durations[4] = duration;
                        break;
                }
                g.Status7c = (g.Status7c | mask) & 65535;
                break;
            case 1:
                // Group 1 sets the bits on Gear Status80; 0x1000, 0x40 and 0x20 use timers 9–11,
                // matching Expire timers 10–12.
                g.Status80 = (g.Status80 | mask) & 65535;
                if (mask == 0x1000) durations[9] = duration;
                else if (mask == 64) durations[10] = duration;
                else if (mask == 32) durations[11] = duration;
                break;
            // Each nibble replaces its tier on Gear Status84 unless Gear Status86 holds that tier,
            // using timers 6 and 7. When the upper tier is written and the lower one then refused,
            // the upper change stays.
            case 3:
                if ((mask & 0xF000) != 0)
                {
                    if ((g.Status86 & 0xF000) != 0)
                        return false;
                    g.Status84 = (g.Status84 & 0x0FFF) | mask;
                    durations[6] = duration;
                }
                if ((mask & 0x0F00) != 0)
                {
                    if ((g.Status86 & 0x0F00) != 0)
                        return false;
                    g.Status84 = (g.Status84 & ~0x0F00 & 65535) | mask;
                    durations[7] = duration;
                }
                break;
            // Group 10 removes the mask bits from Gear Status84 without touching timers.
            case 10:
                g.Status84 = (g.Status84 & ~mask) & 65535;
                break;
            // The mask is the amount of defence loss added, and Gear Status7e bit 0x40 blocks it.
            // A loss of 90 plus 20 gives 99.
            case 11:
                // Defence loss accumulates, capped at 99.
                if ((g.Status7e & 0x40) == 0)
                    target.GearDefenceLoss =
                        Math.Min(99, (target.GearDefenceLoss + mask) & 255);
                break;
            // Group 12 writes HP-type damage of the Gear's HP divided by the mask, so HP 9000 with
            // mask 3 gives 3000. Group 13 writes HP − 1. Both overwrite the caller's packet.
            case 12:
                if (mask == 0)
                {
                    error = "Gear status group 0ch divides by a zero mask (8009e110).";
                    return false;
                }
                packet.Type = 0;
                packet.Amount = (uint)g.Hp / (uint)mask;
                break;
            case 13:
                packet.Type = 0;
                packet.Amount = (uint)g.Hp - 1;
                break;
            // Group 14 clears Status80 and Status84, and mask 1 also clears Status82 and Status86.
            // Groups 15 and 16 clear or set Gear bit 0x1 together with pilot bit 0x80. Groups with
            // no case return true and change nothing.
            case 14:
                g.Status80 = 0;
                g.Status84 = 0;
                if (mask == 1)
                {
                    g.Status82 = 0;
                    g.Status86 = 0;
                }
                break;
            case 15:
                g.Status7c &= 0xFFFE;
                t.Status7c &= 0xFF7F;
                break;
            case 16:
                g.Status7c |= 1;
                t.Status7c |= 0x0080;
                break;
        }

        return true;
    }

    CommandResult ExecuteGearStatus(
        BramezoWorld world, BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant attacker = arguments.Attacker;
        BattleParticipant target = arguments.Target;
        // Participant slots are not range-checked here; each participant must be the filled object
        // at its slot.
        if (attacker == null || target == null
            || !ReferenceEquals(battle[attacker.Slot], attacker)
            || !ReferenceEquals(battle[target.Slot], target)
            || !attacker.Filled || !target.Filled)
            return new CommandResult(false, "Invalid combat participant.");

        // Pending damage is cleared first, so only this status can leave a packet. A refusal marks
        // the target's packet type 6. A success that writes no packet leaves type −1.
        ClearDamage(battle);
        bool applied = GearStatus(
            world, target, ref battle.Damage[target.Slot],
            arguments.Accuracy, arguments.Group,
            arguments.Mask, (int)arguments.Power, out string error);
        if (error != null)
            return new CommandResult(false, error);
        if (!applied)
            battle.Damage[target.Slot].Type = 6;
        return CommandResult.Success;
    }

    CommandResult TurnEndStatus(
        BramezoWorld world, BattleState battle, BattleParticipant participant,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
    {
        // ResultSlot is reset first, so any early return reports that no recovery happened.
        battle.TurnEnd.ResultSlot = -1;
        if (!participant.Filled)
            return CommandResult.Success;

        CharacterState entity = participant.Character;
        if ((entity.Status7c & 0x8000) != 0)
            return CommandResult.Success;

        // Both the party cycle and the enemy cycle need at least one filled, visible member above
        // 0 HP and clear of bits 0xC000; otherwise nothing is restored. Only a slot ≥ 3 that is
        // mounted is judged by its Gear word.
        for (int pass = 0; pass < 2; ++pass)
        {
            bool participantEligible = false;
            foreach (int slot in pass is 0
                ? battle.Cycle.Party
                : battle.Cycle.Enemies)
            {
                if (battle[slot].Filled
                    && !battle[slot].Hidden
                    && battle[slot].Hp > 0
                    && ((slot >= 3
                        && battle[slot].Mounted
                            ? battle[slot].Character.Gear.Status7c
                            : battle[slot].Character.Status7c)
                        & 0xC000) is 0)
                {
                    participantEligible = true;
                    break;
                }
            }
            if (!participantEligible)
                return CommandResult.Success;
        }

        if (!TurnEndResults(
                entity, out int restoreHp, out int restoreEp, out int restoreFuel))
        {
            return CommandResult.Success;
        }

        // HP, Ether and fuel are handled in that order, and zero amounts are skipped. Each gets a
        // cleared damage array, a packet of type 8, 9 or 10 holding 16 bits, a record entry, and
        // its own ApplyDamage command run through Execute. A failure returns at once and leaves
        // ResultSlot at −1.
        for (int i = 0; i < 3; ++i)
        {
            int demand = i switch
            {
                0 => restoreHp,
                1 => restoreEp,
                _ => restoreFuel,
            };
            if (demand is 0)
                continue;

            ClearDamage(battle);
            battle.Damage[participant.Slot].Type = 8 + i;
            battle.Damage[participant.Slot].Amount = demand & 0xFFFF;
            battle.Records.TurnEndResult(
                participant.Slot, 8 + i, demand & 0xFFFF);
            var child = new CombatCommand
            {
                Operation = CombatOperation.ApplyDamage,
            };
            CommandResult result = Execute(world, in child, executor);
            if (!result.Succeeded)
                return result;
        }

        battle.TurnEnd.ResultSlot = participant.Slot;
        battle.TurnEnd.ResultHp = restoreHp;
        battle.TurnEnd.ResultEp = restoreEp;
        battle.TurnEnd.ResultFuel = restoreFuel;
        return CommandResult.Success;
    }

    /// <summary>
    /// A combatant's turn-end HP, Ether and fuel recovery. Returns false
    /// when the combatant is down or no recovery status applies.
    /// </summary>
    public static bool TurnEndResults(
        CharacterState a, out int hp, out int ep, out int fuel)
    {
        // HP is max HP / 20 with Status7c 0x800, so 3000 gives 150. Ether is max EP / 20 with
        // pilot Status80 0x200 or Gear Status7c 0x200. Fuel adds max fuel / 50 for Gear Status7c
        // 0x80 and again for Gear Status80 0x8000, so 1000 gives 20 or 40. A matching status
        // returns true even when its amount rounds to 0.
        hp = ep = fuel = 0;
        if ((a.Status7c & 0x8000) != 0)
            return false;
        GearState g = a.Gear;
        bool have = false;
        int gearFuel = (ushort)g.MaxFuel;
        if ((a.Status7c & 0x800) != 0) { hp = (ushort)a.CombatMaxHp / 20; have = true; }
        if ((a.Status80 & 0x200) != 0 || (g.Status7c & 0x200) != 0) { ep = (ushort)a.CombatMaxEp / 20; have = true; }
        if ((g.Status7c & 0x80) != 0) { fuel = gearFuel / 50; have = true; }
        if ((g.Status80 & 0x8000) != 0) { fuel += gearFuel / 50; have = true; }
        return have;
    }

    CommandResult ExecuteGearFuel(
        BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant attacker = arguments.Attacker;
        BattleParticipant target = arguments.Target;
        // Only selectors 10 and 11 are accepted; the selector is used directly as the packet type.
        if (attacker == null || target == null
            || !ReferenceEquals(battle[attacker.Slot], attacker)
            || !ReferenceEquals(battle[target.Slot], target)
            || !attacker.Filled || !target.Filled
            || arguments.StatSelector is not (10 or 11))
        {
            return new CommandResult(false, "Invalid combat participant.");
        }

        ClearDamage(battle);
        battle.Damage[target.Slot].Type = arguments.StatSelector;
        // Max fuel's low 16 bits are scaled by power / 20: 1000 at power 5 gives 250.
        battle.Damage[target.Slot].Amount =
            (ushort)target.Character.Gear.MaxFuel * arguments.Power / 20;
        return CommandResult.Success;
    }

    /// <summary>
    /// Spends one round of the primary or tertiary weapon's ammunition for
    /// the attack records that use it.
    /// </summary>
    static void ConsumeGearAmmunition(BramezoWorld world, GearState gear, int record)
    {
        // The count at 8886 + id is written back, one lower, to AmmunitionCounters at index id −
        // 2. A count of 0 is left as it is.
        void Spend(int id)
        {
            int count = world.AmmunitionByte(8886 + id);
            if (count != 0)
                world.AmmunitionCounters[8886 + id - 8888] = count - 1;
        }
        // Records 0 and 3–15 spend the primary weapon, and records 2, 3–14 and 17 the tertiary.
        // Records 3–14 therefore spend both, while 1, 16 and any record outside 0–17 spend
        // nothing.
        if ((uint)record >= 18)
            return;
        if (record is 0 or (>= 3 and <= 15))
        {
            Spend(gear.PrimaryWeaponId);
        }
        if (record is 2 or (>= 3 and <= 14) or 17)
        {
            Spend(gear.TertiaryWeaponId);
        }
    }

    /// <summary>
    /// Offence against defence, scaled by power, plus the spread roll: the part of the attack
    /// formula that the Gear and the on-foot attack share.
    /// </summary>
    static int RolledAmount(BramezoWorld world, in CombatCommand arguments, bool exchange, int offence, int defence, int power)
    {
        // The base is 4 × offence − 3 × defence, or 5 and 4 under exchange, and just the offence
        // term when defence is 0. Modes 0 and 1 scale by power / 20; mode 2 already scaled in
        // Offence. Example: offence 100, defence 60 and power 20 give 220.
        int amount = defence != 0
                     ? ((exchange ? 5 : 4) * offence - (exchange ? 4 : 3) * defence)
                     : ((exchange ? 5 : 4) * offence);
        if (arguments.PowerMode < 2)
            amount = power * amount / 20;

        // A result at or below 0 becomes 0 without a roll. Under 15 it adds Roll % 3. Otherwise it
        // adds Roll % (amount / 15 + 2), so 220 adds Roll % 16.
        if (amount <= 0)
            amount = 0;
        else if (amount < 15)
            amount += Roll(world) % 3;
        else
            amount += Roll(world) % (amount / 15 + 2);
        return amount;
    }

    CommandResult ExecuteGearPhysical(
        BramezoWorld world, BattleState battle, in CombatCommand arguments,
        BattleParticipant attacker, BattleParticipant target)
    {
        CharacterState a = attacker.Character;
        CharacterState t = target.Character;
        GearState ga = a.Gear;
        GearState gt = t.Gear;
        int flags = arguments.AttackFlags;
        bool exchange = (flags & 256) != 0;
        ref DamagePacket packet = ref battle.Damage[target.Slot];

        int power = (int)arguments.Power;

        // The hit roll comes first and uses its random values before any amount is computed.
        int hit = GearHit(world, in arguments, attacker, target, out string error);
        if (error != null) return new CommandResult(false, error);

        if (!Offence(in arguments, attacker, target, out int offence, out error))
            return new CommandResult(false, error);

        // Offence is read as signed 16 bits before the Ether scaling and then as unsigned after
        // it.
        offence = (short)offence;

        // The Ether amplifier scales offence by scale / 4, and Gear Status7c 0x100 or an amplifier
        // of 0 uses 4, leaving it unchanged. Gear status 0x40 adds half again: amplifier 6 turns
        // 200 into 300, then 450.
        if (exchange)
        {
            int scale = GearEtherAmplifier(attacker);
            if ((ga.Status7c & 0x100) != 0 || scale is 0)
                scale = 4;
            offence = scale * (ushort)offence / 4;
            if (((ga.Status80 | ga.Status82) & 0x40) != 0)
                offence += (ushort)offence >> 1;
        }
        offence = (ushort)offence;

        int defence = Defence(battle, in arguments, target);
        // The defence loss is a percentage, capped at 99 by GearStatus group 11. Under exchange it
        // cuts the target Gear's Ether defence, which is added only for a mounted target.
        // Otherwise it cuts defence: 400 at 25 becomes 300.
        int guard = target.GearDefenceLoss;
        if (exchange)
        {
            int etherDefence = GearEtherDefence(target);
            if (guard != 0 && etherDefence != 0)
                etherDefence = etherDefence * (100 - guard) / 100;
            if (target.Mounted)
                defence += etherDefence;
            if (((gt.Status80 | gt.Status82) & 32) != 0)
                defence += (ushort)defence >> 1;
        }
        else if (guard != 0)
        {
            defence = (ushort)defence * (100 - guard) / 100;
        }
        defence = (ushort)defence;

        // ElementModifier can set hit to kind 4, which later gives packet type 2.
        ElementModifier(in arguments, attacker, target, ref offence,
            ref defence, ref hit);

        // Attacker Gear bits 8, 2, 4 and 1 apply +20%, +10%, −20% and −10% to offence in that
        // order, truncating each time. Target bits 4, 1, 8 and 2 do the same to defence. Offence
        // 100 with bits 8 and 4 becomes 120, then 96.
        int attackMods = ga.Status80 | ga.Status82;
        int guardMods = gt.Status80 | gt.Status82;
        if ((attackMods & 8) != 0)
            offence = (ushort)(offence + offence / 5);
        if ((attackMods & 2) != 0)
            offence = (ushort)(offence + offence / 10);
        if ((attackMods & 4) != 0)
            offence = (ushort)(offence - offence / 5);
        if ((attackMods & 1) != 0)
            offence = (ushort)(offence - offence / 10);

        if ((guardMods & 4) != 0)
            defence = (ushort)(defence + defence / 5);
        if ((guardMods & 1) != 0)
            defence = (ushort)(defence + defence / 10);
        if ((guardMods & 8) != 0)
            defence = (ushort)(defence - defence / 5);
        if ((guardMods & 2) != 0)
            defence = (ushort)(defence - defence / 10);

        // Element 16 marks target Status80 bit 64 unless Status82 bit 64 blocks it. Attacker Gear
        // bits 0x4000 and 0x1000 write a packet for the attacker, of type 3 with twice max EP / 10
        // or type 2 with twice Gear max HP / 10. With both, the second wins.
        if ((arguments.Element & 16) != 0)
        {
            if ((t.Status82 & 64) == 0)
                t.Status80 = (t.Status80 | 64) & 65535;

            int recoil = ga.Status84 | ga.Status86;
            ref DamagePacket attackerPacket = ref battle.Damage[attacker.Slot];
            if ((recoil & 16384) != 0)
            {
                attackerPacket.Type = 3;
                attackerPacket.Amount =
                    (ushort)((ushort)a.CombatMaxEp / 10) * 2;
            }
            if ((recoil & 4096) != 0)
            {
                attackerPacket.Type = 2;
                attackerPacket.Amount =
                    (uint)ga.MaxHp / 10u * 2u;
            }
        }
        if ((arguments.Element & 32) != 0 && (t.Status82 & 128) == 0)
            t.Status80 = (t.Status80 | 128) & 65535;

        // A target marked with bit 64, possibly just now, loses a quarter of its defence once and
        // the mark is removed. Bit 128, which element 32 sets on a target, is consumed only when
        // that participant attacks through this method.
        if ((t.Status80 & 64) != 0)
        {
            defence = (ushort)(defence - (defence >> 2));
            t.Status80 &= 0xFFBF;
        }
        if ((a.Status80 & 128) != 0)
        {
            offence = (ushort)(offence - (offence >> 2));
            a.Status80 &= 0xFF7F;
        }

        // Flag 1024 forces power 20, which leaves the amount unscaled in modes 0 and 1.
        if ((flags & 1024) != 0)
            power = 20;

        int amount = RolledAmount(world, in arguments, exchange, offence, defence, power);

        // The search finds the highest mask bit, index 0 for 0x8000 and 15 for 0x0001. A remaining
        // duration r on the target Gear scales the amount by (20 − r)/20, so r = 5 keeps three
        // quarters, and r ≥ 20 gives 0.
        if (arguments.Mask != 0)
        {
            int status = 0;
            for (; status < 16 && (arguments.Mask & (0x8000 >> status)) == 0;
                ++status) { }
            int remaining = gt.StatusDurations[status & 15];
            if (remaining != 0)
            {
                amount = remaining < 20
                    ? amount * (20 - remaining) / 20
                    : 0;
            }
        }

        // Hit gives type 0. Graze gives type 5 and multiplies by (10 − min(9, graze guard))/20,
        // halving at guard 0 and keeping a twentieth at 9. Miss gives type 4 with 0. Kind 4 gives
        // type 2 with the amount kept.
        switch (hit)
        {
            case 1:
                packet.Type = 0;
                break;
            case 2:
                packet.Type = 5;
                if (amount != 0)
                    amount = amount * (10 - Math.Min(
                        9,
                        GearGrazeGuard(target)))
                                     / 20;
                break;
            case 3:
                amount = 0;
                packet.Type = 4;
                break;
            case 4:
                packet.Type = 2;
                break;
        }

        // A failed Ether cast under exchange keeps a third of the amount.
        if (battle.EtherCastFailed && exchange && amount != 0)
            amount /= 3;

        // The amount is clamped to 0..GearDamageCap; a negative cap makes Math.Clamp throw.
        packet.Amount = Math.Clamp(amount, 0, battle.GearDamageCap);

        // Only a plain hit runs the weapon-0 rider, with duration 5. Its refusal is ignored, but
        // groups 12 and 13 can overwrite the packet.
        if (packet.Type is 0 && (flags & 2048) != 0)
        {
            GearStatus(
                world,
                target,
                ref packet,
                (sbyte)ga.WeaponAccuracy0,
                ga.WeaponStatusChance0,
                ga.WeaponStatusMask0,
                5,
                out error);
            if (error != null) return new CommandResult(false, error);
        }
        else if (packet.Type is 0
                 && (flags & 0x4000) != 0)
        {
            // Flag 0x4000 on a plain hit without 2048 returns a failed result, and the packet
            // written above stays in place.
            return new CommandResult(
                false,
                "Unconverted Gear record status rider.");
        }

        return CommandResult.Success;
    }

    static CommandResult GearPostAttack(
        BramezoWorld world, BattleState battle,
        BattleParticipant attacker, BattleParticipant target)
    {
        CharacterState t = target.Character;
        GearState g = t.Gear;
        ref DamagePacket packet = ref battle.Damage[target.Slot];

        // A hit has an 80-in-100 chance to clear pilot Status80 0x2000 together with Gear Status7c
        // 0x1000.
        if (packet.Type is 0 && (t.Status80 & 0x2000) != 0
            && Roll(world) % 100 < 80)
        {
            t.Status80 &= 0xDFFF;
            g.Status7c &= 0xEFFF;
        }

        // Type-10 packets, which ExecuteGearFuel can write, are zeroed while Gear Status7e has
        // 0x80.
        if (packet.Type is 10
            && (g.Status7e & 0x80) != 0)
        {
            packet.Amount = 0;
        }

        if (packet.Type is 0)
        {
            // Status32 bit 128 swings a hit: below 80 (loadout 0) or 60 it halves, otherwise it
            // adds half, so 1000 becomes 500 or 1500.
            if ((t.Status32 & 128) != 0)
            {
                uint amount = (uint)packet.Amount;
                packet.Amount = Roll(world) % 100 <
                    (t.CommandLoadout == 0
                        ? 80
                        : 60)
                    ? amount >> 1
                    : amount + (amount >> 1);
            }
            // The same amount is dealt back to the attacker.
            if ((t.Status32 & 32) != 0)
            {
                // The attacker's packet is overwritten with type 0 and the final amount.
                ref DamagePacket attackerPacket = ref battle.Damage[attacker.Slot];
                attackerPacket.Type = 0;
                attackerPacket.Amount = packet.Amount;
            }
        }
        // Status8a 0x200 zeroes a type-1 packet.
        if ((t.Status8a & 0x200) != 0
            && packet.Type is 1)
        {
            packet.Amount = 0;
        }
        // Every call copies Gear Status80 bit 0x200 into pilot Status84 bit 32, whatever the
        // packet.
        t.Status84 = (g.Status80 & 0x200) != 0
            ? (t.Status84 | 32) & 65535
            : t.Status84 & 0xFFDF;
        return CommandResult.Success;
    }

    static void ExpireGearStatus(CharacterState actor)
    {
        GearState g = actor.Gear;
        var durations = actor.StatusTimers;
        // Expire decrements a timer only while its bit is set in the chosen word: Gear Status84
        // for tiers, Gear Status80 for second, else Gear Status7c. The timer keeps its low byte,
        // so 3 clears on the third call and 0 becomes 255. At zero the bits are cleared, and the
        // pilot flag also clears pilot Status7c 0x1000.
        void Expire(int timer, int mask, bool second,
            bool pilot = false, bool tier = false)
        {
            if (((tier ? g.Status84 : second ? g.Status80 : g.Status7c) & mask) is 0)
                return;
            int remaining = (durations[timer - 1] - 1) & 255;
            durations[timer - 1] = remaining;
            if (remaining is not 0)
                return;
            if (tier)
                g.Status84 &= ~mask & 65535;
            else if (second)
                g.Status80 &= ~mask & 65535;
            else
                g.Status7c &= ~mask & 65535;
            if (pilot)
                actor.Status7c &= 0xEFFF;
        }

        Expire(1, 512, false);
        Expire(2, 256, false);
        Expire(3, 128, false);
        Expire(4, 32, false, true);
        Expire(5, 16, false);
        // The tier masks clear the whole nibble on expiry.
        Expire(7, 0xF000, false, tier: true);
        Expire(8, 0x0F00, false, tier: true);
        Expire(10, 4096, true);
        Expire(11, 64, true);
        Expire(12, 32, true);
    }

    /// <summary>
    /// Advances a party attacker's attack level and hyper gauge for the
    /// swing's record.
    /// </summary>
    internal static void AdvanceAttackLevel(
        BattleState battle, BattleParticipant attacker, int record)
    {
        // Only party slots advance.
        if (attacker.Slot >= 3)
            return;
        if (record < 3)
        {
            // Records 0–2 add one level unless that passes the maximum; the byte wraps, so 255
            // becomes 0.
            int advanced = (attacker.AttackLevel + 1) & 255;
            if (advanced > attacker.MaxAttackLevel)
                advanced = (advanced - 1) & 255;
            attacker.AttackLevel = advanced;
        }
        // Records 3–11 set the level to GearTurnLevel − 1 − (record − 3)/3, modulo 256: records
        // 3–5 give one below, 6–8 two, 9–11 three. The gauge gains record/3 plus 1, 2 or 3 at
        // records 5, 8 and 11, so 4 adds 1, 5 adds 2 and 11 adds 6.
        if (record is >= 3 and < 12)
        {
            attacker.AttackLevel =
                (battle.GearTurnLevel + 255 - ((record - 3) / 3)) & 255;
            attacker.HyperGauge =
                (attacker.HyperGauge + record / 3 +
                 record switch { 5 => 1, 8 => 2, 11 => 3, _ => 0 }) & 255;
        }
    }

    /// <summary>
    /// The battle item commands: building the usable item list, the item
    /// transaction with its per-target effects and consumption, ability
    /// target selection, and a single item effect on its recipient.
    /// </summary>
    CommandResult ExecuteItem(
        BramezoWorld world, in CombatCommand command,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
    {
        BattleState battle = world.Battle;
        BattleItems items = battle.Items;

        // Rebuilds the list from inventory category 0. Ids at or below 0 are skipped, empty stacks
        // are reset to default, and quantities over 99 are cut to 99. Ids 1–48 are listed until 48
        // entries.
        if (command.Operation == CombatOperation.BuildItemInventory)
        {
            Array.Clear(items.Order);
            items.Count = 0;
            if (world.Inventory.Categories.Length is 0)
                return CommandResult.Success;
            var users = world.Inventory.Categories[0];
            for (int slot = 0; slot < users.Length; ++slot)
            {
                ref ItemStack stack = ref users[slot];
                if (stack.Item is <= 0)
                    continue;
                if (stack.Quantity is 0)
                {
                    stack = default;
                    continue;
                }
                if (stack.Quantity > 99)
                    stack.Quantity = 99;
                if (stack.Item <= 48 && items.Count < 48)
                    items.Order[items.Count++] = stack.Item;
            }
            return CommandResult.Success;
        }

        if (command.Operation == CombatOperation.ItemTransaction)
        {
            // The target mask may use only bits 0–10, and the item id must be 1–47 with stock.
            // Every targeted slot must be filled.
            int targetMask = command.Mask;
            if ((targetMask & ~0x7FF) != 0
                || command.Variable is < 1 or > 47
                || world.Inventory.Quantity(command.Variable) <= 0)
            {
                return new CommandResult(false, "The selected consumable is unavailable.");
            }
            for (int slot = 0; slot < 11; ++slot)
                if ((targetMask & (1 << slot)) != 0 && !battle[slot].Filled)
                    return new CommandResult(false, "The item target has retired.");

            BattleItem validatedItem = command.Item;
            int validatedFlags = validatedItem.Flags;
            validatedItem = command.Item;
            if (!validatedItem.Supported)
                return new CommandResult(false, "Unsupported original consumable effect.");
            if (command.Attacker == null
                || !command.Attacker.Filled
                || !ReferenceEquals(battle[command.Attacker.Slot], command.Attacker))
            {
                return new CommandResult(false, "Invalid item caster.");
            }
            // Items without the 0xC000 heal flags but with duration flags 0x0E00 need a filled
            // modifier target at its own slot, which the status duration children use.
            if ((validatedFlags & 0xC000) is 0
                && (validatedFlags & 0x0E00) != 0
                && (command.ModifierTarget == null
                    || !command.ModifierTarget.Filled
                    || !ReferenceEquals(
                        battle[command.ModifierTarget.Slot],
                        command.ModifierTarget)))
            {
                return new CommandResult(false, "Invalid item duration context.");
            }

            // The item id is kept for ConsumeItem, and HP-change flags and damage are cleared
            // before any effect runs.
            items.Item = command.Variable;
            Array.Clear(battle.HpChanged);
            ClearDamage(battle);

            // One ItemEffect child per targeted slot, in slot order. A failure returns before
            // consumption, so nothing is spent, though earlier targets keep their effects.
            for (int slot = 0; slot < 11; ++slot)
            {
                if ((targetMask & (1 << slot)) is 0)
                    continue;

                CombatCommand effect = command with
                {
                    Operation = CombatOperation.ItemEffect,
                    Target = battle[slot],
                };
                CommandResult invocation = executor.ExecuteChild(
                    world,
                    ref effect);
                if (!invocation.Succeeded)
                    return invocation;
            }

            // ResultMask bit 0x8000, set when an effect met EntityFlags 0x80, replaces the effect
            // id with 194 and, in ConsumeItem, keeps the item.
            items.EffectId =
                (items.ResultMask & 0x8000) is 0
                    ? command.Item.Effect
                    : 194;

            // checked turns an overflow into an exception. ConsumeItem accepts only a request
            // exactly one ahead of completion.
            items.ConsumeRequested = checked(items.ConsumeRequested + 1);
            var consume = new CombatCommand
            {
                Operation = CombatOperation.ConsumeItem,
            };
            CommandResult child = executor.ExecuteChild(
                world,
                ref consume);
            if (!child.Succeeded)
                return child;
            if (items.ConsumeFailed)
                return new CommandResult(
                    false,
                    "The item inventory changed during its synchronous command.");

            // HealBaseStats is raised only for this flush, and finally lowers it even when the
            // child throws.
            battle.HealBaseStats = true;
            CommandResult exit;
            try
            {
                var flush = new CombatCommand
                {
                    Operation = CombatOperation.ApplyDamage,
                };
                exit = executor.ExecuteChild(
                    world,
                    ref flush);
            }
            finally
            {
                battle.HealBaseStats = false;
            }
            return exit;
        }

        if (command.Operation == CombatOperation.ConsumeItem)
        {
            // Equal counters mean the request was already handled, and success is returned with no
            // change. A gap other than one fails.
            if (items.ConsumeRequested == items.ConsumeCompleted)
                return CommandResult.Success;

            if (items.ConsumeRequested
                != items.ConsumeCompleted + 1)
            {
                return new CommandResult(
                    false,
                    "Invalid item consumption receipt.");
            }

            items.ConsumeFailed = false;
            if ((items.ResultMask & 0x8000) is 0)
            {
                int itemId = items.Item;
                // Only the first stack holding the item in category 0 is spent. A missing or empty
                // stack sets ConsumeFailed, which the transaction turns into a failure.
                int stack = -1;
                if (world.Inventory.Categories.Length is not 0)
                {
                    for (int index = 0;
                         index < world.Inventory.Categories[0].Length;
                         ++index)
                    {
                        if (world.Inventory.Categories[0][index].Item == itemId)
                        {
                            stack = index;
                            break;
                        }
                    }
                }

                if (itemId <= 0 || stack < 0
                    || world.Inventory.Categories[0][stack].Quantity <= 0)
                {
                    items.ConsumeFailed = true;
                }
                else
                {
                    ref ItemStack spent =
                        ref world.Inventory.Categories[0][stack];
                    spent.Quantity--;
                    if (spent.Quantity is 0)
                    {
                        // An emptied stack is reset, and the first matching list entry becomes 0
                        // in place without compacting, lowering Count by one.
                        spent = default;
                        for (int order = 0; order < items.Order.Length; ++order)
                        {
                            if (items.Order[order] != itemId)
                                continue;
                            items.Order[order] = 0;
                            if (items.Count > 0)
                                items.Count--;
                            break;
                        }
                    }
                }
            }
            // Completion is recorded even when consumption failed or was skipped.
            items.ConsumeCompleted =
                items.ConsumeRequested;
            return CommandResult.Success;
        }

        // Every remaining operation needs the caster to be the object at its slot, and ItemEffect
        // also needs it filled.
        BattleParticipant caster = command.Attacker;
        if (caster == null || !ReferenceEquals(battle[caster.Slot], caster)
            || (command.Operation == CombatOperation.ItemEffect
                && !caster.Filled))
            return new CommandResult(false, "Invalid item caster.");

        BattleItem item = command.Item;

        if (command.Operation == CombatOperation.SelectAbilityTargets)
        {
            int descriptor = command.Mask;
            // Only bits 0xF003 are allowed, the low two not both set, and the caster must be in a
            // party slot. Bit 0x8000 selects opposite, 0x1000 enemies, 0x2000 both sides, and
            // 0x4000 the caster alone.
            if ((descriptor & ~0xF003) != 0
                || (descriptor & 3) is 3
                || caster.Slot >= 3)
            {
                return new CommandResult(
                    false, "Unsupported original ability target descriptor.");
            }

            AbilityTargets selector = battle.AbilityTargets;
            Array.Fill(selector.Order, -1);
            selector.Mask = 0;
            selector.CandidateCount = 0;
            selector.Count = 0;
            selector.Default = -1;

            bool opposite = (descriptor & 0x8000) != 0;
            bool enemies = (descriptor & 0x1000) != 0;
            bool bothSides = (descriptor & 0x2000) != 0;
            for (int candidate = 0;
                 candidate < 11;
                 ++candidate)
            {
                // Enemy mode visits slots 3–10 first and then 0–2. Unless both sides are allowed,
                // enemy mode keeps slots 3–10 and the other modes keep slots 0–2.
                int slot = opposite
                    ? candidate
                    : enemies
                        ? candidate < 8
                            ? candidate + 3
                            : candidate - 8
                        : candidate;
                if (!bothSides
                    && (enemies ? slot < 3 : slot >= 3))
                    continue;
                BattleParticipant entry = battle[slot];
                // CandidateCount counts every candidate the selector accepts. In opposite mode
                // only those with bit 0x8000 (on the Gear word when mounted) are listed, and the
                // last one listed becomes the default.
                if (!selector.Candidate(entry, opposite))
                    continue;
                selector.CandidateCount++;
                if (opposite
                    && ((entry.Mounted ? entry.Character.Gear.Status7c : entry.Character.Status7c)
                        & 0x8000) is 0)
                {
                    continue;
                }
                selector.Order[selector.Count++] = slot;
                selector.Mask |= 1 << slot;
                if (opposite)
                    selector.Default = slot;
            }
            // Outside opposite mode the default is the first listed slot, or −1 when none was
            // listed.
            if (!opposite)
                selector.Default = selector.Order[0];
            // Self-targeted abilities pick only the caster.
            if (!opposite && (descriptor & 0x4000) != 0)
            {
                // Self mode empties the list but leaves CandidateCount as counted.
                Array.Fill(selector.Order, -1);
                selector.Count = 0;
                selector.Default = caster.Slot;
                selector.Mask = 1 << caster.Slot;
            }
            return CommandResult.Success;
        }

        BattleParticipant recipient = command.Target;
        if (recipient == null
            || !ReferenceEquals(battle[recipient.Slot], recipient)
            || !recipient.Filled)
            return new CommandResult(false, "Invalid item recipient.");

        int flags = item.Flags;
        int value = item.Factor;
        int statusMask = item.StatusMask;
        if (!item.Supported)
            return new CommandResult(false, "Unsupported original consumable effect.");
        // Each effect repeats the modifier-target check, since ItemEffect can also be run on its
        // own.
        if ((flags & 0xC000) is 0
            && (flags & 0x0E00) != 0
            && (command.ModifierTarget == null
                || !ReferenceEquals(battle[command.ModifierTarget.Slot], command.ModifierTarget)
                || !command.ModifierTarget.Filled))
        {
            return new CommandResult(false, "Invalid item duration context.");
        }

        CharacterState ct = recipient.Character;
        ref DamagePacket packet = ref battle.Damage[recipient.Slot];

        // Healing items: HP (0x8000) and Ether (0x4000).
        if ((flags & 0xC000) != 0)
        {
            if ((flags & 0x8000) != 0)
            {
                // An HP heal is type 0 when recipient Status36 has 0x8000, otherwise type 2, for
                // factor × 50, doubled by Status86 bit 128; factor 10 gives 500 or 1000. An Ether
                // heal is type 3 for factor × 10. With both flags the Ether packet replaces the HP
                // one. Healing returns before the EntityFlags check.
                packet.Type = (ct.Status36 & 0x8000) != 0
                    ? 0
                    : 2;
                packet.Amount = value * 50 *
                    ((ct.Status86 & 128) != 0 ? 2 : 1);
            }
            if ((flags & 0x4000) != 0)
            {
                packet.Type = 3;
                packet.Amount = value * 10;
            }
            return CommandResult.Success;
        }

        // A recipient with EntityFlags 0x80 takes no effect. It sets message 48 and ResultMask
        // 0x8000, which later changes the effect id and keeps the item.
        if ((ct.EntityFlags & 0x80) != 0)
        {
            items.ResultMask |= 0x8000;
            items.Message = 48;
            return CommandResult.Success;
        }

        // Flag 0x2000 keeps only Status7c bit 0x8000, and flag 0x1000 clears Status80 along with
        // command bit 0x20.
        if ((flags & 0x2000) != 0)
            ct.Status7c &= 0x8000;

        if ((flags & 0x1000) != 0)
        {
            ct.Status80 = 0;
            ct.CommandsEnabled &= 0xFFDF;
        }

        // Revive: clears the status words and restores a share of max HP.
        if ((flags & 0x100) != 0)
        {
            // Loadout 2 with Status88 0x400 sets entries 22–32, except 23, to 0x2000 before the
            // status words are wiped.
            if (ct.CommandLoadout == 2 && (ct.Status88 & 0x400) != 0)
            {
                for (int index = 22; index <= 32; ++index)
                    if (index != 23)
                        recipient.AbilityTargets[index] = 0x2000;
            }
            ct.Status7c = ct.Status80 = ct.Status84 = ct.Status88 = ct.Status8c = 0;
            // HP becomes max HP × factor / 10 in 16 bits, so factor 5 with max 3000 gives 1500.
            // The slot joins ResultMask, and readiness returns to its saved value.
            ct.Hp = (ushort)((int)ct.CombatMaxHp * value / 10);
            items.ResultMask |= 1 << recipient.Slot;
            recipient.ReadinessReady = 0;
            recipient.Readiness = recipient.ReadinessSaved;
        }

        // Flags 0x800, 0x400 and 0x200 select groups 5, 7 and 9, ORing the item's status mask into
        // Status84, Status88 or Status8c. Group 9 runs once per nibble tier and skips a tier the
        // mask lacks or Status8e holds. Each tier that runs replaces its nibble and issues a
        // StatusDuration child with power 5 and the command's modifier target.
        for (int i = 0; i < 3; ++i)
        {
            int mask = i switch
            {
                0 => 0x800,
                1 => 0x400,
                _ => 0x200,
            };
            int group = i switch
            {
                0 => 5,
                1 => 7,
                _ => 9,
            };
            if ((flags & mask) is 0)
                continue;
            if (i is 0)
                ct.Status84 |= statusMask;
            else if (i is 1)
                ct.Status88 |= statusMask;
            else
                ct.Status8c |= statusMask;

            for (int tiers = i is 2 ? 2 : 1, tier = 0; tier < tiers; ++tier)
            {
                if (i is 2)
                {
                    int residue = tier is 0 ? 0xF000 : 0x0F00;
                    if ((statusMask & residue) is 0
                        || (ct.Status8e & residue) != 0)
                    {
                        continue;
                    }
                    ct.Status8c = ct.Status8c & (0xFFFF ^ residue) | statusMask;
                }

                var declaration = new CombatCommand
                {
                    Operation = CombatOperation.StatusDuration,
                    Attacker = caster,
                    Target = recipient,
                    Group = group,
                    Mask = statusMask,
                    Power = 5,
                    ModifierTarget = command.ModifierTarget,
                };
                CommandResult declared =
                    executor.ExecuteChild(world, ref declaration);
                if (!declared.Succeeded)
                    return declared;
                // The last non-zero message wins.
                int announcement = StatusMessage(group, statusMask);
                if (announcement is not 0)
                    items.Message = announcement;
            }
        }

        // Flags 0x20 and 0x10 only add bits to Status7e.
        if ((flags & 0x20) != 0)
            ct.Status7e |= 0x3F7C;

        if ((flags & 0x10) != 0)
            ct.Status7e |= 0xFFFE;

        // Flag 8 uses the factor 0–5 to pick one status word to clear. Factors 0, 2 and 4 announce
        // 53, 54 and 55.
        if ((flags & 8) != 0)
        {
            switch (value)
            {
                case 0:
                    ct.Status84 = 0;
                    break;
                case 1:
                    ct.Status86 = 0;
                    break;
                case 2:
                    ct.Status88 = 0;
                    break;
                case 3:
                    ct.Status8a = 0;
                    break;
                case 4:
                    ct.Status8c = 0;
                    break;
                case 5:
                    ct.Status8e = 0;
                    break;
            }
            if (value is 0 or 2 or 4)
                items.Message = 53 + value / 2;
        }

        return CommandResult.Success;
    }

    static void DescribeAttack(
        BattleState battle, BattleParticipant attacker,
        AttackProfile profile, int evaluated, int record)
    {
        // An evaluated index outside the descriptors gives descriptor 0. Its four bytes, lowest
        // first, fill the first four fields of the last attack input, and the record's low byte
        // fills the fifth. The active element is the top nibble of the low 16 bits of Gear
        // Status84 | pilot Status8a when mounted, or Status8c|8e on foot. Descriptor 0 with status
        // 0x3000 gives element 3.
        uint descriptor = (uint)evaluated < (uint)profile.Descriptors.Length
            ? (uint)profile.Descriptors[evaluated]
            : 0;
        CharacterState a = attacker.Character;
        int evaluatedStatus =
            ((attacker.Mounted
                ? a.Gear.Status84 | a.Status8a
                : a.Status8c | a.Status8e)
            & 0xFFFF) >> 12;
        byte damageType = (byte)(descriptor >> 16);
        if ((damageType & 63) is 0)
        {
            // A descriptor without an element borrows the active one.
            damageType = (byte)(damageType | evaluatedStatus);
        }

        battle.LastAttack = new AttackInput(
            (byte)descriptor,
            (byte)(descriptor >> 8),
            damageType,
            (byte)(descriptor >> 24),
            (byte)record);
    }

    // --- Enemy reactions ---

    static void Publish(
        BattleState battle, BattleParticipant attacker, int target)
    {
        // Only slots 3–10 publish, into enemy memory index target − 3. Word 7 gets the attacker's
        // slot bit, bytes 9–13 copy the last attack input, and byte 14 is 1 when the attacker's
        // current target is in DefeatedMask.
        if (target is < 3 or > 10)
            return;
        EnemyMemory shared = battle.Decisions.Enemies[target - 3];
        AttackInput attack = battle.LastAttack;
        shared.Words[7] = (ushort)(1 << attacker.Slot);
        shared.Bytes[9] = attack.Kind;
        shared.Bytes[10] = attack.Byte21;
        shared.Bytes[11] = attack.Element;
        shared.Bytes[12] = attack.Byte23;
        shared.Bytes[13] = attack.Record;
        int heldTarget = attacker.CurrentTarget;
        shared.Bytes[14] =
            (uint)heldTarget < 11 &&
            (battle.DefeatedMask & (1 << heldTarget)) != 0
            ? (byte)1
            : (byte)0;
    }

    static void PublishCommitted(
        BattleState battle, BattleParticipant attacker, in BattleAction action)
    {
        // Item actions first add every filled slot that received a packet and is at 0 HP or less
        // to DefeatedMask, so byte 14 already sees those defeats.
        if (action.Kind is BattleActionKind.Item)
        {
            for (int slot = 0; slot < 11; ++slot)
                if (action.Impact[slot].Type != -1
                    && battle[slot].Filled
                    && battle[slot].Hp <= 0)
                    battle.DefeatedMask |= 1 << slot;
        }
        for (int slot = 3; slot < 11; ++slot)
        {
            if ((action.TargetMask & (1 << slot)) is 0)
                continue;
            Publish(battle, attacker, slot);
        }
    }

    static CommandResult React(
        BramezoWorld world, BattleState battle,
        BattleParticipant attacker,
        Func<BramezoWorld, CommandResult>[] reactions)
    {
        // Only targets in slots 3–10 are handled, and the attack is published before any reaction
        // check.
        int target = attacker.CurrentTarget;
        if (target is < 3 or > 10)
            return CommandResult.Success;
        Publish(battle, attacker, target);
        BattleParticipant recipient = battle[target];
        // With no reaction table, an empty target or no reaction program, nothing runs. A program
        // with no bound delegate is a failure.
        if (reactions is null || !recipient.Filled
            || !recipient.ReactionProgram)
        {
            return CommandResult.Success;
        }
        var work = reactions[target];
        if (work is null)
        {
            return new CommandResult(
                false,
                $"Enemy slot {target} has a reaction program (800c3d18) " +
                "but no decision is bound to it.");
        }
        // A target with Status7c 0x8000 reacts only when Status34 has 0x800.
        if ((recipient.Character.Status7c & 0x8000) is not 0
            && (recipient.Character.Status34 & 0x800) is 0)
        {
            return CommandResult.Success;
        }
        EnemyDecisions decisions = battle.Decisions;
        // The ready state is cleared and the reaction slot recorded before the delegate runs, so
        // the delegate sees a clean state.
        decisions.ReadySlot = -1;
        decisions.ReadyProgram = BattleProgram.None;
        decisions.ReactionSlot = target;
        return work(world);
    }

    static void AppendReaction(BattleState battle)
    {
        EnemyDecisions decisions = battle.Decisions;
        // Only a ready reaction program is appended, and its ready state is consumed.
        if (decisions.ReadyProgram != BattleProgram.Reaction)
            return;
        int owner = decisions.ReadySlot;
        decisions.ReadySlot = -1;
        decisions.ReadyProgram = BattleProgram.None;
        foreach (BattleAction action in decisions.Plan)
        {
            // Owner is the ready slot plus one, so slot 0 is stored as 1. The actions keep their
            // plan order, and the plan is then emptied.
            BattleAction owned = action with { Owner = owner + 1 };
            battle.Queue.Playback.AppendPrepared(ref owned);
        }
        decisions.Plan.Clear();
    }

    /// <summary>
    /// Whether a participant's turn is skipped, taken from the command menu,
    /// or chosen automatically.
    /// </summary>
    public static TurnKind TurnKindOf(BattleParticipant participant)
    {
        CharacterState c = participant.Character;
        // Skipping wins over everything: Status7c 0x2080 or Status80 0x1000. Slots 3–10 always
        // take commands, and a party member with Status80 0x2000 acts automatically.
        if ((c.Status7c & 0x2080) != 0
            || (c.Status80 & 0x1000) != 0)
        {
            return TurnKind.Skipped;
        }
        return participant.Slot >= 3
                   || (c.Status80 & 0x2000) is 0
            ? TurnKind.Command
            : TurnKind.Automatic;
    }

    /// <summary>
    /// Guard: raises the defend bit and clears the guarded Gear statuses.
    /// </summary>
    internal static void Guard(BattleState battle, BattleParticipant actor)
    {
        CharacterState c = actor.Character;
        battle.LastAttack = battle.LastAttack with { Record = 0 };
        // EntityFlags bit 1 makes GearHit turn most hits on this participant into grazes.
        c.EntityFlags = (c.EntityFlags | 1) & 255;
        // A mounted actor whose Gear has Status82 0x10 loses Gear Status7c bits 0x1B0 and pilot
        // bit 0x1000.
        if (actor.Mounted && (c.Gear.Status82 & 0x10) != 0)
        {
            c.Gear.Status7c &= 0xFE4F;
            c.Status7c &= 0xEFFF;
        }
        if (battle.GearTurnLevel is 4)
            battle.ConditionMessage = 61;
    }

    static void AutomaticGuard(BattleState battle, BattleParticipant actor)
    {
        // After guarding, the turn no longer counts toward the battle counter, is marked guarded,
        // and completes the pending cycle request.
        Guard(battle, actor);
        battle.Controls.CommandCounts = false;
        battle.Controls.Automatic.Guarded = true;
        battle.Cycle.Completed = battle.Cycle.Requested;
    }

    CommandResult ChooseAutomaticCommand(
        BramezoWorld world, BattleState battle, BattleParticipant actor)
    {
        if (actor == null || (uint)actor.Slot >= 3
            || !ReferenceEquals(battle[actor.Slot], actor)
            || !actor.Filled)
        {
            return new CommandResult(
                false,
                "80080c94: the automatic turn has no party fighter.");
        }

        AutomaticCommand state = battle.Controls.Automatic;
        CharacterState c = actor.Character;
        // The turn counts by default. Clearing EntityFlags bit 1 removes the previous guard before
        // the choice is made.
        battle.Controls.CommandCounts = true;
        state.Guarded = false;
        c.EntityFlags &= 0xFE;

        CommandResult chosen = ChooseAutomatic(world, battle, actor);
        if (!chosen.Succeeded)
            return chosen;

        // Attacks and Ethers pick a random eligible target other than the
        // actor.
        if (state.Kind is 1 or 2)
        {
            // Kinds 1 and 2 list the eligible slots, with unused places left at 255. A slot whose
            // rows fall outside the table fails the whole turn.
            Span<int> eligible = stackalloc int[11];
            eligible.Fill(255);
            int count = 0;
            for (int slot = 0; slot < 11; ++slot)
            {
                int selectable = AutomaticTargetEligible(
                    battle, actor, slot);
                if (selectable < 0)
                {
                    return new CommandResult(
                        false,
                        $"80083ff4: the row table [800d3364] + 140h " +
                        $"has no entry for rows {actor.Row} / " +
                        $"{battle[slot].Row}.");
                }
                if (selectable != 0)
                    eligible[count++] = slot;
            }
            // Draws list positions with RandomRange(0, 10), skipping 255 and the actor, and fails
            // after 4096 draws. Other kinds keep the previously selected target.
            for (int attempt = 0; ; attempt++)
            {
                if (attempt >= 4096)
                {
                    return new CommandResult(
                        false,
                        "80080d78: the automatic turn's target loop " +
                        "has no eligible combatant besides the actor " +
                        "(retail loops for ever).");
                }
                int index = eligible[world.RandomRange(0, 10)];
                if (index == 255 || index == actor.Slot)
                    continue;
                battle.SelectedTarget = index;
                break;
            }
        }
        state.Target = battle.SelectedTarget;
        actor.CurrentTarget = battle.SelectedTarget;
        battle.Controls.CameraActor = actor.Slot;
        battle.Controls.CameraTarget = battle.SelectedTarget;
        battle.Controls.TargetMask = 0;

        // Kinds other than 1, 2 and 4, including the loadout-8 kind 0, end by guarding.
        if (state.Kind is not (1 or 2 or 4))
            AutomaticGuard(battle, actor);
        return CommandResult.Success;
    }

    static CommandResult ChooseAutomatic(
        BramezoWorld world, BattleState battle, BattleParticipant actor)
    {
        AutomaticCommand state = battle.Controls.Automatic;
        CharacterState c = actor.Character;
        state.Ability = 0;
        if (!actor.Mounted)
        {
            // On foot, 10 of 100 rolls choose kind 4 when command bit 0x100 is off and the Gear
            // command halfword is 0.
            if (world.NextRandom() % 100 < 10
                && (c.CommandsEnabled & 0x0100) is 0
                && actor.GearCommandHalfword == 0)
            {
                state.Kind = 4;
                return CommandResult.Success;
            }
            int characterIndex = c.CommandLoadout;
            // Another 25 of 100 rolls try an Ether when command bit 0x20 is off. It picks castable
            // in 0..count − 1 and needs bit 0x8000 >> castable in both the learned abilities and
            // the loadout's mask: loadout 2 with castable 3 tests 0x1000 against 0xBFE0. The
            // roster is looked up by loadout, not character id. A failed try falls through and the
            // kind is overwritten.
            if (world.NextRandom() % 100 < 25
                && (c.CommandsEnabled & 0x20) is 0)
            {
                if ((uint)characterIndex >= (uint)AutomaticEthers.Length)
                {
                    return new CommandResult(
                        false,
                        $"8009bba0: command loadout {characterIndex} is " +
                        "outside the Ether table 800704a0 (retail divides by " +
                        "an unset register).");
                }
                var eligible = AutomaticEthers[characterIndex];
                state.Kind = 2;
                int castable = world.NextRandom() % eligible.Count;
                if (!world.Roster.TryGet(characterIndex,
                    out CharacterState character))
                {
                    return new CommandResult(
                        false,
                        "8009bc94: character " +
                        $"{characterIndex}'s ability record " +
                        $"(8006ecf4 + {characterIndex}*20h)" +
                        " is not in the roster.");
                }
                if ((character.Abilities1 & (0x8000 >> castable) & eligible.Abilities) != 0)
                {
                    state.Ability = castable;
                    return CommandResult.Success;
                }
            }
            if (characterIndex == 8)
            {
                state.Kind = 0;
                return CommandResult.Success;
            }
        }

        // Mounted actors and fallthroughs attack. Of 100 rolls, 20 give ability 2; of the other
        // 80, a second roll of 60 or more gives 1 and the rest give 0.
        state.Kind = 1;
        state.Ability = world.NextRandom() % 100 < 80
            ? (world.NextRandom() % 100 >= 60 ? 1 : 0)
            : 2;
        return CommandResult.Success;
    }

    /// <summary>
    /// 1 when the slot is a valid automatic target, 0 when not, and -1
    /// when the rows fall outside the row table.
    /// </summary>
    static int AutomaticTargetEligible(
        BattleState battle, BattleParticipant actor, int slot)
    {
        BattleParticipant target = battle[slot];
        // Mounted targets skip the row table; an on-foot target needs both rows in 0–7, else −1.
        if (!target.Filled || target.HiddenState is not 0)
            return 0;
        if (target.Mounted)
        {
            return (target.Character.Gear.Status7c
                    & 0xC001) is 0
                ? 1
                : 0;
        }
        if ((uint)actor.Row >= 8 || (uint)target.Row >= 8)
            return -1;
        if (!battle.AccessibleRows[actor.Row, target.Row])
            return 0;
        return (target.Character.Status7c
                & 0xC001) is 0
            ? 1
            : 0;
    }

    /// <summary>
    /// Pays an automatic Ether's cost, or guards instead when the actor's
    /// Ether is short.
    /// </summary>
    static CommandResult PayAutomaticEther(
        BattleState battle, in CombatCommand arguments)
    {
        BattleParticipant actor = arguments.Attacker;
        AutomaticCommand choice = battle.Controls.Automatic;
        // Needs a pending, unguarded automatic Ether and a cost of 0–255, the uint cast rejecting
        // negatives.
        if (actor == null || (uint)actor.Slot >= 3
            || !ReferenceEquals(battle[actor.Slot], actor)
            || !actor.Filled || choice.Kind != 2 || choice.Guarded
            || (uint)arguments.Power > 255)
        {
            return new CommandResult(
                false,
                "80081004: no automatic Ether is waiting for its cost.");
        }
        CharacterState c = actor.Character;
        // The actor's EP (low 16 bits) is compared with the cost. With EP 30, cost 12 leaves 18,
        // while cost 40 guards and takes nothing.
        int cost = (ushort)c.Ep;
        if (cost < arguments.Power)
        {
            AutomaticGuard(battle, actor);
            return CommandResult.Success;
        }
        c.Ep = (cost - arguments.Power) & 0xFFFF;
        return CommandResult.Success;
    }

    /// <summary>
    /// Per command loadout: the learned-ability mask the automatic Ether
    /// roll accepts and the number of abilities it rolls over.
    /// </summary>
    private static readonly (int Abilities, int Count)[] AutomaticEthers =
    {
        (0xC000, 2),
        (0xF000, 4),
        (0xBFE0, 11),
        (0xC3C0, 10),
        (0xDF80, 10),
        (0x1000, 4),
        (0xF000, 4),
        (0xE000, 3),
        (0xC000, 2),
        (0xBFE0, 11),
        (0xF000, 4),
    };

    /// <summary>
    /// The interface call forwards to the class's own Execute.
    /// </summary>
    CommandResult ICombatRules<BramezoWorld, CombatCommand>.Execute(
        BramezoWorld world, in CombatCommand command,
        CommandExecutor<BramezoWorld, CombatCommand> executor)
        => Execute(world, in command, executor);

    /// <summary>
    /// Ends the scripted combat of an installed, running battle event.
    /// </summary>
    internal static bool DeactivateScriptCombat(BattleState battle)
    {
        BattleCinematicState script = battle.Script;
        // With no script, no installed event, or a halted one, it returns false and changes
        // nothing.
        if (script == null || !script.EventInstalled || script.Halted)
            return false;
        script.CombatActive = false;
        return true;
    }
}
