/*
 * Implements the rules behind boarding and leaving a Gear, the packed command table, readiness
 * reloads, status application with durations, target ranking and directional target navigation,
 * plus the Gear stat accessors the attack code reads. All of it works on one shared BattleState,
 * its participants' CharacterState words and GearState, and draws random numbers from the world's
 * seed. ReloadValue feeds ReloadAll and re-runs ReleasePartyControl after every value it produces.
 * ApplyStatusSelector first refuses or cancels per status group, then ORs the mask in and picks a
 * message. The Gear accessors add part bonuses only for party slots.
 */
using System;
using CalnoDex.Combat;

namespace Bramezo.Combat;

/// <summary>
/// Combat command semantics represented as data and validated operations:
/// Gear calling, the command-table predicates, reload timing, the status
/// handlers, target priority and target navigation.
/// </summary>
public sealed partial class XenogearsCombatRules : ICombatRules<BramezoWorld, CombatCommand>
{
    /// <summary>
    /// Boards the actor's Gear. The actor must be a filled party member in slot 0–2 who is not
    /// mounted and is the exact object stored at its slot. Only then does the battle place the
    /// Gear. A failed placement is returned unchanged and no pilot state is touched, so the resets
    /// below happen only after a Gear is really in place.
    /// </summary>
    private static CommandResult PrepareBoarding(BattleState battle, BattleParticipant actor)
    {
        // The uint cast turns a negative slot into a large number, so slot −1 fails the same bound
        // as slot 3.
        if (actor == null
            || (uint)actor.Slot >= 3
            || !ReferenceEquals(battle[actor.Slot], actor)
            || !actor.Filled
            || actor.Mounted)
            return new CommandResult(false, "800826cc: the Gear is called for a party member on foot.");

        // A negative Gear id means there is no Gear to call. It is checked before PlaceGear, so a
        // refusal leaves the battle unchanged.
        if (actor.Character.Gear.Id < 0)
            return new CommandResult(false,
                $"800826cc: character {actor.Character.Id} has no Gear (entity +a0h = ffh) to call.");

        var placed = battle.PlaceGear(actor.Slot);
        if (!placed.Succeeded)
            return placed;

        CharacterState c = actor.Character;
        // Only Record is reset to 0; the `with` copy keeps the other fields of the last attack
        // input.
        battle.LastAttack = battle.LastAttack with { Record = 0 };
        c.Status7c = 0;
        c.Status84 = 0;
        c.Status88 = 0;
        c.Status8c = 0;
        // Four status words are cleared outright, while Status80 keeps only bit 0x2000.
        c.Status80 &= 0x2000;

        if (c.CommandLoadout is 7)
        {
            // Loadout 7 sizes the Gear from the pilot in units of 50. Example: HP 1200 and max
            // 2500 give 60000 and 125000; the max is over 99999, so MaxHp becomes 99999 and Hp
            // stays min(99999, 60000) = 60000. HP 1500 and max 1800 give 75000 and 90000, both
            // kept.
            long hp = (c.Hp & 0xFFFF) * 50;
            long max = (c.CombatMaxHp & 0xFFFF) * 50;
            if (max > 99999)
            {
                c.Gear.Hp = Math.Min(99999, hp);
                c.Gear.MaxHp = 99999;
            }
            else
            {
                c.Gear.Hp = hp;
                c.Gear.MaxHp = max;
            }
        }

        if (c.CommandLoadout is 3)
        {
            // Loadout 3 clears bit 0x20 of Status80 on every filled participant in slots 3–10. The
            // 0xFFDF mask also drops any bits above 16.
            for (int slot = 3; slot < 11; ++slot)
                if (battle[slot].Filled)
                    battle[slot].Character.Status80 &= 0xFFDF;
        }

        return CommandResult.Success;
    }

    /// <summary>
    /// A loadout-7 Gear takes its frame from the pilot's own stats.
    /// </summary>
    internal static void RebuildLoadoutSevenGear(CharacterState entity)
    {
        GearState g = entity.Gear;
        // Each pilot stat is masked before it is scaled. HP and max HP use their low 16 bits times
        // 50. Defence uses its low byte times 12 and ether defence times 6, both cut back to 16
        // bits (defence 255 gives 3060). Attack and agility copy the low byte.
        g.Hp = (entity.Hp & 0xFFFF) * 50;
        g.MaxHp = (entity.CombatMaxHp & 0xFFFF) * 50;
        g.EngineOutput = entity.CombatAttack & 0xFF;
        g.Armour = ((entity.CombatDefence & 0xFF) * 12) & 0xFFFF;
        g.EtherDefence = ((entity.CombatEtherDefence & 0xFF) * 6) & 0xFFFF;
        g.Agility = entity.CombatAgility & 0xFF;
        // Status7e is only ORed, so bits already set on the Gear stay set. Pilot Status82 bit
        // 0x2000 chooses 0x13C4 over 0x3C4.
        g.Status7e |= (entity.Status82 & 0x2000) != 0 ? 0x13C4 : 0x3C4;
    }

    /// <summary>
    /// At dismount a loadout-7 pilot gets the Gear's HP back in pilot
    /// units; a pilot left at 0 becomes 1.
    /// </summary>
    internal static void ReturnLoadoutSevenHp(BattleParticipant participant)
    {
        CharacterState entity = participant.Character;
        // Only a mounted loadout-7 pilot is converted; anyone else keeps their HP.
        if (entity.CommandLoadout != 7 || !participant.Mounted)
            return;
        // Reverses the ×50 conversion, adding 1 before the divide. Gear HP 60000 gives 60001 / 50
        // = 1200. Gear HP 49 gives 1. Gear HP 0–48 gives 0, which the next line raises to 1.
        long hp = ((uint)entity.Gear.Hp + 1) / 50 & 0xFFFF;
        entity.Hp = hp == 0 ? 1 : hp;
    }

    /// <summary>
    /// The packed command halfword: the enabled command mask, the Gear
    /// commands while character 7 is mounted, and the two ammunition bits
    /// of character 4 that are raised when slot 0 or slot 3 is spent.
    /// </summary>
    public static int CommandTable(BramezoWorld world, BattleParticipant participant)
    {
        CharacterState entity = participant.Character;
        // Starts from the low 16 bits of the enabled mask; the bits below are only ever added.
        int table = entity.CommandsEnabled & 0xFFFF;
        if (entity.Id == 7 && participant.Mounted)
            table |= 0x804;

        if (entity.Id == 4)
        {
            // For character 4, each weapon's ammunition count is read at a table base plus the
            // weapon id's low byte. The base is 8886 when mounted and 8838 on foot; a mounted
            // primary id 3 reads byte 8889. A count of 0 raises 0x8000 for the first weapon and
            // 0x2000 for the other.
            int tableOffset = participant.Mounted
                ? 8886
                : 8838;
            int weapon0 = participant.Mounted
                ? entity.Gear.PrimaryWeaponId
                : entity.Ammunition[0];
            int weapon3 = participant.Mounted
                ? entity.Gear.TertiaryWeaponId
                : entity.Ammunition[3];
            if (world.AmmunitionByte(tableOffset + (weapon0 & 0xFF)) == 0)
                table |= 0x8000;
            if (world.AmmunitionByte(tableOffset + (weapon3 & 0xFF)) == 0)
                table |= 0x2000;
        }
        return table;
    }

    /// <summary>
    /// A step back to the command phase clears Combo and, when the turn
    /// counts, advances the battle counter.
    /// </summary>
    public static void CommandPhaseReturned(BramezoWorld world, BattleState battle)
    {
        battle.Combo = false;
        // The counter keeps 16 bits, so 65535 wraps to 0.
        if (battle.Controls.CommandCounts)
            world.BattleCounter = (world.BattleCounter + 1) & 0xFFFF;
    }

    /// <summary>
    /// An empty Booster tank drops bit 0x8000 from both status words.
    /// </summary>
    public static (int Status80, int Status84) EmptyTankBooster(
        long fuel, int status80, int status84)
    {
        // Only the low 16 bits of fuel are tested, so fuel 0x10000 counts as an empty tank.
        if ((fuel & 0xFFFF) != 0)
            return (status80, status84);
        return (status80 & 0x7FFF, status84 & 0x7FFF);
    }

    /// <summary>
    /// Produces the readiness a filled participant starts from. Party slots take a base from
    /// agility against a per-record delay in RecordDelays; slots 3–10 use agility × 9. The base is
    /// then capped and a random spread subtracted. It returns false with an error when the delay
    /// index falls outside the 440 entries or reads the −32768 marker. Otherwise it returns true
    /// after calling ReleasePartyControl.
    /// </summary>
    static bool ReloadValue(
        BramezoWorld world,
        BattleState battle,
        BattleParticipant participant,
        out int value,
        out string error)
    {
        CharacterState c = participant.Character;
        int slot = participant.Slot;
        value = 0;
        error = null;

        int w;
        if (slot < 3)
        {
            // A mounted party member uses GearAgility, which may fold in part bonuses; on foot the
            // character's combat agility is used.
            int agility = participant.Mounted
                ? GearAgility(participant)
                : c.CombatAgility;
            int record = battle.LastAttack.Record;
            // Delay index: slot × 38 + record on foot, or 114 + slot × 42 + record mounted. On
            // foot, slot 2 and record 10 give 86; mounted, slot 1 and record 5 give 161. The uint
            // cast makes a negative index fail the 440 bound too.
            int wordIndex = (participant.Mounted
                ? 114 + slot * 42
                : slot * 38) + record;
            if ((uint)wordIndex >= 440)
            {
                error =
                    $"80098b90/80098be4: slot {slot} " +
                    $"{(participant.Mounted ? "Gear" : "on-foot")} reload reads " +
                    $"byte 27h of record {record} past the " +
                    "party's and the common attack banks ([800c34b0] + 1058h..5518h).";
                return false;
            }

            int stride = battle.RecordDelays[wordIndex];

            // −32768 marks a delay entry with no defined value, and the reload is refused rather
            // than computed from it.
            if (stride == -32768)
            {
                error =
                    $"80098b90/80098be4: slot {slot} " +
                    $"{(participant.Mounted ? "Gear" : "on-foot")} reload " +
                    $"reads byte 27h of record {record} " +
                    $"(copied bank index {wordIndex}), past the unpacked " +
                    "attack bank the loader copied (801e55c4 / 801e55f0): the " +
                    "copy reads on into the heap above the unpack buffer, which " +
                    "no modelled state decides there (no standard entry's piece " +
                    "buffer 800b73ec, its self pointers, the heap header, or an " +
                    "earlier unpack's bytes).";
                return false;
            }
            // Agility above the delay gives (agility − delay) × 9, otherwise 9. Example: agility
            // 20 and delay 12 give 72.
            w = stride < agility
                ? (agility - stride) * 9
                : 9;
        }
        else
        {
            w = c.CombatAgility * 9;
        }

        // A base over 165 in its low 16 bits is replaced by 160, so 165 − w stays at least 5
        // before the spread.
        if ((w & 0xFFFF) > 165)
            w = 160;

        uint seed = world.NextSeed();
        // Bits 16–18 of the seed give 0..7, shifted to −4..3 and subtracted. With w = 72, 165 − 72
        // = 93, so the value is 90..97. With w = 160 it is 2..9. Only the low byte is kept.
        value = (165 - w - (((int)(seed >> 16) & 7) - 4)) & 0xFF;
        // Runs after every successful value, so ReloadAll re-checks the party's control marks once
        // per filled slot.
        ReleasePartyControl(battle);
        return true;
    }

    /// <summary>
    /// With exactly one blocked party member and two control-marked ones
    /// (or the reverse), every control-marked party member is released and
    /// gets its default commands back.
    /// </summary>
    static void ReleasePartyControl(BattleState battle)
    {
        // A member with Status7c bits 0xC000 counts as a pilot and one with bit 0x2 as triggered;
        // one member can count in both.
        int pilots = 0, triggered = 0;
        for (int slot = 0; slot < 3; ++slot)
        {
            if (!battle[slot].Filled)
                continue;
            int status = battle[slot].Character.Status7c;
            if ((status & 0xC000) != 0)
                ++pilots;
            if ((status & 0x2) != 0)
                ++triggered;
        }
        // Only the pairs (1 pilot, 2 triggered) and (2 pilots, 1 triggered) go on. Any other mix,
        // including an empty party, changes nothing.
        if ((pilots != 1 || triggered != 2) && (pilots != 2 || triggered != 1))
            return;
        for (int slot = 0; slot < 3; ++slot)
        {
            if (!battle[slot].Filled)
                continue;
            CharacterState entity = battle[slot].Character;
            if ((entity.Status7c & 0x2) != 0)
            {
                // Clearing with 0xFFFD also drops any bits above 16. The enabled commands are
                // replaced by the defaults, not merged with them.
                entity.Status7c &= 0xFFFD;
                entity.CommandsEnabled = entity.CommandsDefault;
            }
        }
    }

    /// <summary>
    /// Resets the four readiness fields of all eleven slots in order, giving empty slots 0xFF. The
    /// first filled slot whose reload fails stops the loop. Slots before it are already updated and
    /// later ones are left as they were.
    /// </summary>
    static bool ReloadAll(BramezoWorld world, BattleState battle, out string error)
    {
        error = null;
        for (int slot = 0; slot < 11; ++slot)
        {
            BattleParticipant p = battle[slot];
            int value = 0xFF;
            // An empty slot short-circuits the call, so its value stays 0xFF.
            if (p.Filled && !ReloadValue(world, battle, p, out value, out error))
                return false;
            p.Readiness = value;
            p.ReadinessSaved = value;
            p.ReadinessReady = 0;
            p.ReadinessHalf = 0;
        }
        return true;
    }

    /// <summary>
    /// Returns true when a status was set or an opposing tier cancelled. Mounted targets and
    /// targets with EntityFlags bit 0x80 are refused before the seed is advanced, so they use no
    /// random number. Groups other than 0, 2, 5, 7 and 9 pass both switches untouched and still
    /// return true.
    /// </summary>
    static bool ApplyStatusSelector(
        BramezoWorld world,
        BattleState battle,
        BattleParticipant target,
        int accuracy,
        int group,
        int mask)
    {
        if (target.Mounted)
            return false;

        if ((target.Character.EntityFlags & 0x80) != 0)
            return false;

        uint seed = world.NextSeed();
        // The roll is ((seed >> 16) & 0x7FFF) % 100, i.e. 0..99, and it must not exceed the
        // accuracy's low byte. Accuracy 30 passes on 31 of the 100 roll values; accuracy 99 and
        // above always passes.
        if ((accuracy & 0xFF) < (int)((seed >> 16) & 0x7FFF) % 100)
            return false;

        CharacterState recipient = target.Character;
        int selectedGroup = group & 0xFF;
        int selectedMask = mask & 0xFFFF;

        switch (selectedGroup)
        {
            case 0:
                // Group 0 is refused when Status7e already shares a mask bit, not counting bit
                // 0x2.
                if ((recipient.Status7e & selectedMask & 0xFFFD) != 0)
                    return false;
                // A mask with 0x1000 also drops bit 0x8000 from Status84 before the mask is
                // applied.
                if ((selectedMask & 0x1000) != 0)
                    recipient.Status84 &= 0x7FFF;
                break;

            case 2:
                if ((selectedMask & recipient.Status82) != 0)
                    return false;
                break;

            case 5:
                // Group 5 is refused while bit 0x1 is set in Status7c or Status7e. Mask bit 0x8000
                // additionally clears 0x1000 from Status7c.
                if (((recipient.Status7c | recipient.Status7e) & 1) != 0)
                    return false;
                if ((selectedMask & 0x8000) != 0)
                    recipient.Status7c &= 0xEFFF;
                break;

            case 7:
                if (((recipient.Status80 | recipient.Status82) & 1) != 0)
                    return false;
                // Mask bits 0x2/0x8 and 0x1/0x4 form opposing tiers tested against Status88. A
                // tier mask that finds no opposing bit falls through and is set without any
                // element-tier check.
                if ((selectedMask & 10) != 0)
                {
                    // An opposing tier already present is cancelled instead.
                    if ((recipient.Status88 & 5) != 0)
                    {
                        recipient.Status88 &= 0xFFFA;
                        return true;
                    }
                }
                else if ((selectedMask & 5) != 0)
                {
                    if ((recipient.Status88 & 10) != 0)
                    {
                        recipient.Status88 &= 0xFFF5;
                        return true;
                    }
                }
                else if (!ClearElementTiers(battle, recipient, selectedMask))
                {
                    return false;
                }
                break;

            case 9:
                if (!ClearElementTiers(battle, recipient, selectedMask))
                    return false;
                break;
        }

        switch (selectedGroup)
        {
            case 0:
                // Bit 0x2 is held back at first. It is set only when PartyCanLoseControl agrees,
                // which also gives message 49 and replaces the enabled commands with 0xFFEF.
                // Otherwise the message is 50 and the rest of the mask stays applied.
                recipient.Status7c = (recipient.Status7c | selectedMask) & 0xFFFD;

                if ((selectedMask & 2) != 0)
                {
                    if (PartyCanLoseControl(battle))
                    {
                        recipient.Status7c |= selectedMask;
                        battle.ConditionMessage = 49;
                        recipient.CommandsEnabled = 0xFFEF;
                    }
                    else
                    {
                        battle.ConditionMessage = 50;
                    }
                }
                break;

            case 2:
                recipient.Status80 |= selectedMask;

                // Group 2 mask 0x800 also turns on command bit 0x20.
                if ((selectedMask & 0x800) != 0)
                    recipient.CommandsEnabled |= 0x20;
                break;

            case 5:
                recipient.Status84 |= selectedMask;
                break;

            case 7:
                recipient.Status88 |= selectedMask;
                break;

            case 9:
                recipient.Status8c |= selectedMask;
                break;
        }

        // Masks are matched exactly, so a combined mask such as 0x1002 announces nothing and keeps
        // message 49 or 50. A listed mask overrides them.
        int announcement = StatusMessage(selectedGroup, selectedMask);
        if (announcement is not 0)
            battle.ConditionMessage = announcement;

        return true;
    }

    /// <summary>
    /// An element word clears its tier before registering, declining where
    /// the same tier is already held.
    /// </summary>
    static bool ClearElementTiers(
        BattleState battle, CharacterState target, int mask)
    {
        // The two nibble tiers are checked one after the other. If the upper tier is cleared from
        // Status8c and the lower tier is then refused, the upper clearing stays. A mask with no
        // bits in 0xFF00 passes with nothing changed.
        if ((mask & 0xF000) != 0)
        {
            if ((target.Status8e & 0xF000) != 0)
            {
                battle.ConditionMessage = 57;
                return false;
            }
            target.Status8c &= 0x0FFF;
        }
        if ((mask & 0x0F00) != 0)
        {
            if ((target.Status8e & 0x0F00) != 0)
            {
                battle.ConditionMessage = 57;
                return false;
            }
            target.Status8c &= 0xF0FF;
        }
        return true;
    }

    /// <summary>
    /// A party member may lose control only while enough of the party is
    /// left unblocked.
    /// </summary>
    static bool PartyCanLoseControl(BattleState battle)
    {
        // Counts filled party members and those with Status7c bits 0xC002. Two members allow it
        // only when none is blocked. Three members allow it unless exactly two are blocked, so 0,
        // 1 or 3 blocked pass. One member or none never allows it.
        int members = 0, blocked = 0;
        for (int slot = 0; slot < 3; ++slot)
        {
            if (battle[slot].Filled)
            {
                ++members;
                if ((battle[slot].Character.Status7c & 0xC002) != 0)
                    ++blocked;
            }
        }
        if (members == 2)
            return blocked == 0;
        return members == 3 && blocked != 2;
    }

    /// <summary>
    /// The battle message announced for a status group and mask.
    /// </summary>
    static int StatusMessage(int group, int mask) => group switch
    {
        0 => mask switch
        {
            1 => 8,
            0x200 => 5,
            0x400 => 4,
            0x800 => 3,
            0x1000 => 2,
            0x2000 => 1,
            _ => 0,
        },
        2 => mask switch
        {
            1 => 13,
            0x20 => 7,
            0x400 => 12,
            0x800 => 11,
            0x1000 => 10,
            0x2000 => 9,
            _ => 0,
        },
        5 => mask switch
        {
            0x800 => 18,
            0x1000 => 17,
            0x1800 => 19,
            0x2000 => 16,
            0x4000 => 15,
            0x8000 => 14,
            _ => 0,
        },
        7 => mask switch
        {
            1 or 4 => 26,
            2 or 8 => 25,
            0x1000 => 24,
            0x4000 => 22,
            0x8000 => 21,
            _ => 0,
        },
        9 => mask switch
        {
            0x100 => 33,
            0x200 => 34,
            0x400 => 31,
            0x800 => 32,
            0x1000 => 30,
            0x2000 => 29,
            0x4000 => 28,
            0x8000 => 27,
            _ => 0,
        },
        _ => 0,
    };

    /// <summary>
    /// Maps a group and an exact mask to a timer: 0 means StopTicks, n ≥ 1 means StatusTimers[n −
    /// 1], and −1 means no timer. Each group-9 nibble shares one timer, 13 for 0x100–0x800 and 12
    /// for 0x1000–0x8000. Combined masks map to −1.
    /// </summary>
    static int StatusTimerIndex(int group, int mask) => group switch
    {
        0 => mask switch
        {
            0x1000 => 1,
            0x2000 => 0,
            _ => -1,
        },
        2 => mask switch
        {
            0x800 => 3,
            0x1000 => 2,
            _ => -1,
        },
        5 => mask switch
        {
            0x4000 => 5,
            0x8000 => 4,
            _ => -1,
        },
        7 => mask switch
        {
            0x1000 => 11,
            0x4000 => 10,
            0x8000 => 9,
            _ => -1,
        },
        9 => mask switch
        {
            0x100 or 0x200 or 0x400 or 0x800 => 13,
            0x1000 or 0x2000 or 0x4000 or 0x8000 => 12,
            _ => -1,
        },
        _ => -1,
    };

    static void SetStatusDuration(
        BattleParticipant caster,
        BattleParticipant recipient,
        BattleParticipant modifier,
        int group,
        int mask,
        int duration)
    {
        int durationIndex = StatusTimerIndex(group, mask);
        if (durationIndex < 0)
            return;

        // Each doubling keeps the low byte, so 100 becomes 200 but 200 becomes 144.
        if ((caster.Character.Status8a & 0x2000) != 0)
            duration = (duration * 2) & 255;

        // Groups 5, 7 and 9 are also adjusted by the modifier's Status88|Status8a and the
        // recipient's Status32, in order. Bits 0x5 double, bits 0xA halve, and recipient bit 0x40
        // doubles. Example: 5 with a caster bit gives 10, a modifier with 0x1 and 0x2 gives 20
        // then 10, and recipient 0x40 gives 20.
        if (group is 5 or 7 or 9)
        {
            int wordsAfter =
                modifier.Character.Status88 | modifier.Character.Status8a;
            if ((wordsAfter & 0x5) != 0)
                duration = (duration * 2) & 255;
            if ((wordsAfter & 0xA) != 0)
                duration /= 2;
            if ((recipient.Character.Status32 & 0x40) != 0)
                duration = (duration * 2) & 255;
        }

        // Index 13 writes StatusTimers[12], so group 9 needs a timer array of at least 13 entries.
        if (durationIndex is 0)
        {
            recipient.Character.StopTicks = duration;
            return;
        }

        recipient.Character.StatusTimers[durationIndex - 1] = duration;
    }

    /// <summary>
    /// Ranks the selectable targets, same-row candidates first, and moves
    /// the weakest eligible one to the front as the default.
    /// </summary>
    static CommandResult PrioritizeTargets(
        BattleState battle,
        BattleParticipant participant,
        ReadOnlySpan<int> slots)
    {
        // Only the participant's own slot is validated here. Every listed slot is range-checked
        // during the passes, and the priority state is written only after both passes succeed.
        if (!ReferenceEquals(battle[participant.Slot], participant) || !participant.Filled)
            return new CommandResult(false, "Invalid priority participants.");

        int row = participant.Row;
        TargetPriority priority = battle.Priority;
        Span<int> rankedSlots = stackalloc int[12];
        Span<int> rankedStrength = stackalloc int[12];
        Span<bool> sameRow = stackalloc bool[12];
        int count = 0;
        rankedSlots.Fill(-1);
        sameRow.Clear();
        // Pass 0 keeps same-row candidates and pass 1 the others, so same-row entries always come
        // first. A candidate must be filled, visible, above 0 HP and clear of bits 0xC001 (on its
        // Gear word when mounted). When neither side is mounted, both rows must also lie in 0–7
        // and be marked reachable in AccessibleRows; an on-foot pair outside that range is
        // skipped, not rejected.
        for (int pass = 0; pass < 2; ++pass)
        {
            foreach (int slot in slots)
            {
                if ((uint)slot >= 11)
                    return new CommandResult(false, "Invalid priority participant.");
                BattleParticipant candidate = battle[slot];
                int candidateRow = candidate.Row;
                bool isSameRow = candidateRow == row;
                if (isSameRow == (pass is 0)
                    && candidate.Filled
                    && !candidate.Hidden
                    && candidate.Hp > 0
                    && ((candidate.Mounted ? candidate.Character.Gear.Status7c : candidate.Character.Status7c)
                        & 0xC001) == 0
                    && (participant.Mounted
                        || candidate.Mounted
                        || (row is >= 0 and <= 7
                        && candidateRow is >= 0 and <= 7
                        && battle.AccessibleRows[row, candidateRow])))
                {
                    // A slot listed twice is ranked twice, so more than 12 eligible entries fail
                    // the call.
                    if (count == rankedSlots.Length)
                        return new CommandResult(false,
                            "Target priority exceeds the retail slot capacity.");
                    rankedSlots[count] = candidate.Slot;
                    rankedStrength[count] = (int)candidate.Hp;
                    sameRow[count++] = isSameRow;
                }
            }
        }

        // A single pass that only brings the lowest-HP entry to the front; the rest keep their
        // collection order. Ties keep the earlier entry. Once index 0 is same-row, other-row
        // entries are skipped, so the default is the weakest same-row candidate. Example: same-row
        // 3 (500 HP) and 5 (200 HP), other-row 7 (50 HP) give 5, 3, 7.
        for (int index = 1; index < count; ++index)
        {
            if (sameRow[0] && !sameRow[index])
                continue;
            if (rankedStrength[index] < rankedStrength[0])
            {
                (rankedSlots[0], rankedSlots[index]) = (rankedSlots[index], rankedSlots[0]);
                (rankedStrength[0], rankedStrength[index])
                    = (rankedStrength[index], rankedStrength[0]);
            }
        }

        // Unused positions keep −1, so with no candidates Default is −1. Entries and SameRows need
        // at least 12 elements or CopyTo throws. sameRow needs no swap because a swap never
        // crosses row groups.
        rankedSlots.CopyTo(priority.Entries);
        sameRow.CopyTo(priority.SameRows);
        priority.Count = count;
        priority.Default = rankedSlots[0];
        priority.Completed = priority.Requested;
        return CommandResult.Success;
    }

    /// <summary>
    /// Among the ordered targets, the one nearest to the current selection
    /// on the grid that lies inside the direction's cone. The current slot
    /// is returned when nothing qualifies; an out-of-range entry yields -1.
    /// </summary>
    public static int Navigate(
        BattleState battle,
        ReadOnlySpan<int> order,
        int current,
        int direction)
    {
        int next = current;
        int nearest = 0x00FFFFFF;

        // Positions become grid units of 1/64 through Math.Floor, and the ushort cast keeps their
        // low 16 bits. Offsets are then taken in int against the current slot.
        int origin = (ushort)(long)Math.Floor(battle[current].Position.X * 64f);
        int originDepth = (ushort)(long)Math.Floor(battle[current].Position.Z * 64f);

        // Only the first 11 entries are read. Negative entries and the current slot are skipped.
        // An entry of 11 or more returns −1 at once, even after a match was found.
        for (int index = 0; index < Math.Min(order.Length, 11); ++index)
        {
            int entry = order[index];
            if (entry < 0 || entry == current)
                continue;
            if (entry >= 11)
                return -1;

            int gridX =
                (ushort)(long)Math.Floor(battle[entry].Position.X * 64f) - origin;
            int gridDepth =
                (ushort)(long)Math.Floor(battle[entry].Position.Z * 64f) - originDepth;

            int absoluteX = Math.Abs(gridX);
            int absoluteDepth = Math.Abs(gridDepth);
            // The 1023/1024 ratio decides which axis dominates. With |dx| = 10 and |dz| = 3,
            // depthNarrow is true and horizontalNarrow false. When |dx| = |dz| both are false, so
            // an exact diagonal falls in just one direction's half-cone.
            bool depthNarrow = absoluteDepth * 1024 < absoluteX * 1023;
            bool horizontalNarrow = absoluteX * 1024 < absoluteDepth * 1023;
            bool originEntry = gridX == 0 && gridDepth == 0;

            bool passes;
            switch (direction)
            {
                // Direction 0 takes same-cell entries, dx ≥ 0 with dz ≥ 0 where x dominates, and
                // dx ≥ 0 with dz < 0 unless z dominates. Directions 1 and 2 can never take a
                // same-cell entry and direction 3 excludes it, so such entries are reachable only
                // through direction 0.
                case 0:

                    passes =
                        originEntry
                        || (gridX >= 0 && gridDepth >= 0 && depthNarrow)
                        || (gridX >= 0 && gridDepth < 0 && !horizontalNarrow);
                    break;

                case 1:

                    passes =
                        gridX >= 0 && gridDepth < 0 && horizontalNarrow
                        || (gridX < 0 && gridDepth < 0 && !depthNarrow);
                    break;

                case 2:

                    passes =
                        gridX < 0 && gridDepth >= 0 && !horizontalNarrow
                        || (gridX < 0 && gridDepth < 0 && depthNarrow);
                    break;

                case 3:

                    passes =
                        gridX >= 0 && gridDepth >= 0 && !depthNarrow && !originEntry
                        || (gridX < 0 && !(gridDepth < 0) && horizontalNarrow);
                    break;

                // Any other direction matches nothing and returns the current slot.
                default:
                    passes = false;
                    break;
            }

            // The squared distance must be strictly smaller to win, so equal distances keep the
            // earlier entry in the order. A value of 0xFFFFFF or more never wins, e.g. dx = 4096,
            // dz = 0.
            int distance = gridX * gridX + gridDepth * gridDepth;

            if (passes && distance < nearest)
            {
                nearest = distance;
                next = entry;
            }
        }

        return next;
    }

    static bool TryParticipants(
        BattleState battle, CombatCommand arguments,
        out BattleParticipant attacker, out BattleParticipant target)
    {
        attacker = arguments.Attacker;
        target = arguments.Target;
        // Both participants need slots in 0–10, must be the objects stored at those slots, and
        // must be filled. The out values are assigned even when the check fails.
        return attacker != null
            && target != null
            && (uint)attacker.Slot < 11
            && (uint)target.Slot < 11
            && ReferenceEquals(battle[attacker.Slot], attacker)
            && ReferenceEquals(battle[target.Slot], target)
            && attacker.Filled
            && target.Filled;
    }

    static void ClearDamage(BattleState battle)
    {
        // Type −1 marks a slot with no damage packet; PublishCommitted tests for it.
        foreach (ref DamagePacket packet in battle.Damage.AsSpan())
        {
            packet.Type = -1;
            packet.Amount = 0;
        }
    }

    /// <summary>
    /// Whether the Gear's part bonuses are folded into its frame: party
    /// slots only, except loadout 7.
    /// </summary>
    internal static bool FoldsGearParts(BattleParticipant actor)
        => actor.Slot < 3
            && actor.Character.CommandLoadout != 7;

    /// <summary>
    /// Party Gears outside loadout 7 add the armour bonus, keeping 16 bits; other Gears use the
    /// base armour unchanged.
    /// </summary>
    internal static int GearArmour(BattleParticipant actor)
        => FoldsGearParts(actor)
            ? (ushort)(actor.Character.Gear.Armour +
                       actor.Character.Gear.ArmourBonus)
            : actor.Character.Gear.Armour;

    internal static int GearEtherDefence(BattleParticipant actor)
        => FoldsGearParts(actor)
            ? (ushort)(actor.Character.Gear.EtherDefence +
                       actor.Character.Gear.EtherDefenceBonus)
            : actor.Character.Gear.EtherDefence;

    /// <summary>
    /// Slots 3–10 use the stored scale. Party slots add Attribute56 to attribute 74h, keeping the
    /// low byte (200 + 100 gives 44), and do so even for loadout 7. They throw
    /// InvalidOperationException when attribute 74h is negative.
    /// </summary>
    internal static int GearPowerScale(BattleParticipant actor)
        => actor.Slot >= 3
            ? actor.Character.Gear.PowerScale
            : (byte)(GearAttribute74(actor.Character.Gear) +
                     actor.Character.Gear.Attribute56);

    /// <summary>
    /// Attribute 74h of the Gear's kernel block; a Gear whose block was
    /// never read refuses instead of computing with an invented value.
    /// </summary>
    static int GearAttribute74(GearState gear)
        => gear.Attribute74 < 0
            ? throw new InvalidOperationException(
                $"Gear {gear.Id} has no +74 power attribute: its save " +
                "predates the field and no kernel block has been read " +
                "(GearKernelRecords).")
            : gear.Attribute74;

    /// <summary>
    /// Party Gears outside loadout 7 add Attribute4e and subtract the weight penalty, keeping the
    /// low byte: 40 + 10 − 5 gives 45.
    /// </summary>
    internal static int GearAgility(BattleParticipant actor)
        => FoldsGearParts(actor)
            ? (byte)(actor.Character.Gear.Agility +
                     actor.Character.Gear.Attribute4e -
                     actor.Character.Gear.WeightPenalty)
            : actor.Character.Gear.Agility;

    /// <summary>
    /// Both branches are read as a signed byte, so 200 becomes −56. Party slots add PowerBonus
    /// first. GearHit uses the result as accuracy and as half of an evade bonus.
    /// </summary>
    internal static int GearAim(BattleParticipant actor)
        => (sbyte)(actor.Slot >= 3
            ? actor.Character.Gear.FrameAttribute9f
            : actor.Character.Gear.FrameAttribute9f +
              actor.Character.Gear.PowerBonus);

    /// <summary>
    /// Party slots add AccuracyBonus to the byte; a graze later caps this value at 9.
    /// </summary>
    internal static int GearGrazeGuard(BattleParticipant actor)
        => actor.Slot >= 3
            ? actor.Character.Gear.FrameAttribute9c
            : (byte)(actor.Character.Gear.FrameAttribute9c +
                     actor.Character.Gear.AccuracyBonus);

    /// <summary>
    /// Party slots add Attribute54 to the byte. The Ether scaling in ExecuteGearPhysical treats 0
    /// as 4.
    /// </summary>
    internal static int GearEtherAmplifier(BattleParticipant actor)
        => actor.Slot >= 3
            ? actor.Character.Gear.FrameAttribute9e
            : (byte)(actor.Character.Gear.FrameAttribute9e +
                     actor.Character.Gear.Attribute54);
}
