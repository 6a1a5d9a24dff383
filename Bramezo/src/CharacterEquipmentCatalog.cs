/*
 * Loads fixed-size weapon and accessory tables from JSON and uses them to work out a party
 * member's equipment bonuses, display stats and weight. The constructor must succeed before
 * Recalculate runs, because Recalculate indexes both arrays by the ids saved on the member.
 * Recalculate writes the bonus, status and trait fields on CharacterState that Display then reads,
 * so Display shows equipment effects only after a recalculation. Weight reads only the member's
 * weight fields.
 */
using System;
using System.Text.Json;

namespace Bramezo;

public sealed class CharacterEquipmentCatalog
{
    public CharacterWeapon[] Weapons { get; }
    public CharacterAccessory[] Accessories { get; }

    public CharacterEquipmentCatalog(JsonElement weapons, JsonElement accessories)
    {
        // Both arrays are sized from the JSON before the count check, so a table of the wrong size
        // throws before any entry is parsed.
        Weapons = new CharacterWeapon[weapons.GetArrayLength()];
        Accessories = new CharacterAccessory[accessories.GetArrayLength()];
        if (Weapons.Length != 100 || Accessories.Length != 200)
            throw new ArgumentException("The original character equipment tables hold 100 weapons and 200 accessories.");
        int index = 0;
        // Entries keep their JSON array order, so an entry's position is the id that saved
        // loadouts refer to; GetProperty throws if a required field is missing.
        foreach (JsonElement item in weapons.EnumerateArray())
            Weapons[index++] = new CharacterWeapon(
                item.GetProperty("Name").GetString()!, item.GetProperty("Mask").GetInt32(), item.GetProperty("Class").GetInt32(),
                item.GetProperty("Trait0").GetInt32(), item.GetProperty("Trait2").GetInt32(), item.GetProperty("Trait3").GetInt32(),
                item.GetProperty("Power").GetInt32(), Description(item));
        index = 0;
        foreach (JsonElement item in accessories.EnumerateArray())
            Accessories[index++] = new CharacterAccessory(
                item.GetProperty("Name").GetString()!, item.GetProperty("Mask").GetInt32(), item.GetProperty("Armour").GetInt32(),
                item.GetProperty("Effect").GetInt32(), item.GetProperty("Value").GetInt32(), item.GetProperty("Amount").GetInt32(),
                item.GetProperty("Select").GetInt32(), item.GetProperty("Group").GetInt32(), Description(item));
    }

    /// <summary>
    /// Description is optional, and an entry without it gets an empty string.
    /// </summary>
    private static string Description(JsonElement item)
        => item.TryGetProperty("Description", out JsonElement value) ? value.GetString()! : "";

    // Rebuild the bonuses, statuses, protection and attack traits of the member's
    // saved loadout from the tables. It runs on saved character data only.
    public void Recalculate(CharacterState member)
    {
        if (member.InEncounter) throw new InvalidOperationException("Equipment is recalculated on the persistent record.");
        // Every derived field is cleared first because the loop below only adds to and ORs into
        // them.
        member.AttackBonus = member.DefenceBonus = member.AgilityBonus = member.EtherBonus = member.EtherDefenceBonus =
            member.HitBonus = member.EvadeBonus = member.Armour = member.Bonus30 = member.Bonus31 = member.LearningModifier = 0;
        member.Status7e = member.Status82 = member.Status86 = member.Status8a = member.Status8e = member.Status32 = 0;
        foreach (int accessory in member.Accessories)
        {
            CharacterAccessory item = Accessories[accessory];
            // Each sum is masked to 8 bits, so it wraps: 250 plus 10 gives 4.
            member.Armour = (member.Armour + item.Armour) & 0xff;
            // Effect codes not listed here, such as 6, add no status or bonus.
            switch (item.Effect)
            {
                case 1: member.Status7e |= item.Value; break;
                case 2: member.Status82 |= item.Value; break;
                case 3: member.Status86 |= item.Value; break;
                case 4: member.Status8a |= item.Value; break;
                case 5: member.Status32 |= item.Value; break;
                case 7: member.Status8e |= item.Value; break;
                case 8: case 9: member.Bonus30 = (member.Bonus30 + item.Value) & 0xff; break;
                case 10: member.LearningModifier = (member.LearningModifier + item.Value) & 0xff; break;
            }
            int amount = item.Amount;
            // Each set bit of Select adds the same Amount to one stat, from bit 128 for attack
            // down to bit 1 for armour; Select 0x90 with Amount 5 adds 5 to attack and 5 to ether.
            int mask = item.Select;
            if ((mask & 128) != 0) member.AttackBonus = (member.AttackBonus + amount) & 0xff;
            if ((mask & 64) != 0) member.DefenceBonus = (member.DefenceBonus + amount) & 0xff;
            if ((mask & 32) != 0) member.AgilityBonus = (member.AgilityBonus + amount) & 0xff;
            if ((mask & 16) != 0) member.EtherBonus = (member.EtherBonus + amount) & 0xff;
            if ((mask & 8) != 0) member.EtherDefenceBonus = (member.EtherDefenceBonus + amount) & 0xff;
            if ((mask & 4) != 0) member.HitBonus = (member.HitBonus + amount) & 0xff;
            if ((mask & 2) != 0) member.EvadeBonus = (member.EvadeBonus + amount) & 0xff;
            if ((mask & 1) != 0) member.Armour = (member.Armour + amount) & 0xff;
        }
        CharacterWeapon weapon = Weapons[member.WeaponId];
        member.PowerTrait0 = weapon.Power;
        member.WeaponTrait0 = weapon.Trait0;
        member.WeaponTrait2 = weapon.Trait2;
        member.WeaponTrait3 = weapon.Trait3;
        // Loadout 4 replaces the main weapon's traits with the entry at Ammunition[0] and fills
        // the second set from Ammunition[3]; other loadouts do not write the second set here.
        if (member.CommandLoadout == 4)
        {
            weapon = Weapons[member.Ammunition[0]];
            member.PowerTrait0 = weapon.Power;
            member.WeaponTrait0 = weapon.Trait0;
            member.WeaponTrait2 = weapon.Trait2;
            member.WeaponTrait3 = weapon.Trait3;
            weapon = Weapons[member.Ammunition[3]];
            member.PowerTrait3 = weapon.Power;
            member.SecondWeaponTrait0 = weapon.Trait0;
            member.SecondWeaponTrait2 = weapon.Trait2;
            member.SecondWeaponTrait3 = weapon.Trait3;
        }
        // A weapon whose Trait3 is 100 contributes its Trait0 as flags ORed into Status8e.
        if (member.WeaponTrait3 == 100) member.Status8e |= member.WeaponTrait0;
    }

    public static CharacterDisplayStats Display(CharacterState member)
    {
        // Loadout 4 takes 60 percent of the two power values with integer division, so 40 and 30
        // give 70 * 6 / 10 = 42; other loadouts add base attack, bonus and power.
        int attack = member.CommandLoadout == 4 ? (member.PowerTrait0 + member.PowerTrait3) * 6 / 10 : member.Attack + member.AttackBonus + member.PowerTrait0;
        int agility = member.Agility + member.AgilityBonus;
        // Attack, defence and the ether stats cap at 250, hit and evade at 99, and an agility
        // above 20 is shown as 16.
        return new CharacterDisplayStats(
            Math.Min(attack, 250), Math.Min(member.Hit + member.HitBonus, 99), Math.Min(member.Defence + member.DefenceBonus + member.Armour, 250),
            Math.Min(member.Evade + member.EvadeBonus, 99), Math.Min(member.Ether + member.EtherBonus, 250),
            Math.Min(member.EtherDefence + member.EtherDefenceBonus, 250), agility > 20 ? 16 : agility);
    }

    // Converts the weight to pounds at 2.2 pounds per unit.
    // The pound figure truncates rather than rounding.
    public static (int Units, int Tenths) Weight(CharacterState member, bool metric = false)
    {
        // Metric returns the stored units and tenths unchanged.
        if (metric) return (member.WeightBase + member.WeightExtra, member.WeightTenths);
        // The weight is taken in tenths, multiplied by 22 and masked to 16 bits: 50.5 gives 505 *
        // 22 = 11110, which splits into 111 pounds and 1 tenth.
        int pounds = ((member.WeightBase + member.WeightExtra) * 10 + member.WeightTenths) * 22 & 0xffff;
        return (pounds / 100, pounds % 100 / 10);
    }
}
