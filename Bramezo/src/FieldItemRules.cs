/*
 * Loads a fixed table of field-usable items from JSON and applies one item to a party member.
 * Usable gates an item by its Availability bits. The member-level Apply changes Hp, Ep, stats and
 * extra weight according to the item's Flags, Factor and Mask. The world-level Apply runs that
 * first and then any debug action. The boolean result is true only when every restore the item
 * carries found its value already at maximum.
 */
using System.Text.Json;

namespace Bramezo;

public readonly record struct FieldItem(string Name, string Description, int Availability, bool Party, int Factor, int Flags, int Mask)
{
    /// <summary>
    /// True when Flags bit 1 is set and Factor is 1 or 2, which are the same cases for which the
    /// world-level Apply calls a FieldDebugItems action.
    /// </summary>
    public bool Debug => (Flags & 1) != 0 && Factor is 1 or 2;
}

public static class FieldItemRules
{
    public const int Items = 150;

    public static FieldItem[] Load(JsonElement source)
    {
        // The JSON must be an array of exactly Items elements, and each element needs all seven
        // properties; GetProperty or the typed getters throw when one is missing or of the wrong
        // kind.
        if (source.GetArrayLength() != Items)
        {
            throw new ArgumentException("The original item table has 150 records.");
        }
        var output = new FieldItem[Items];
        var index = 0;
        foreach (var item in source.EnumerateArray())
        {
            output[index++] = new(
                item.GetProperty("Name").GetString()!,
                item.GetProperty("Description").GetString()!,
                item.GetProperty("Availability").GetInt32(),
                item.GetProperty("Party").GetBoolean(),
                item.GetProperty("Factor").GetInt32(),
                item.GetProperty("Flags").GetInt32(),
                item.GetProperty("Mask").GetInt32());
        }
        return output;
    }

    public static bool Usable(in FieldItem item, int requestMode)
    {
        // Bit 0x80 of Availability must be set, and if bit 0x20 is also set then requestMode must
        // be nonzero. For example, Availability 0xA0 is usable only with a nonzero requestMode,
        // while 0x80 is usable with any.
        return (item.Availability & 0x80) != 0 && ((item.Availability & 0x20) == 0 || requestMode != 0);
    }

    public static bool Apply(BramezoWorld world, CharacterState member, in FieldItem item)
    {
        // Member effects run first and their result is returned unchanged; the debug action has no
        // effect on it.
        var spent = Apply(member, item);
        if ((item.Flags & 1) != 0)
        {
            switch (item.Factor)
            {
                case 1:
                    FieldDebugItems.Fill(world.Inventory);
                    break;
                case 2:
                    FieldDebugItems.Learn(world);
                    break;
            }
        }
        return spent;
    }

    public static bool Apply(CharacterState member, in FieldItem item)
    {
        var spent = false;
        var refused = false;
        var flags = item.Flags;
        var factor = item.Factor;
        var stats = item.Mask;
        // Hp or Ep is refused only when it already equals its maximum.
        if ((flags & 0x8000) != 0)
        {
            if (member.Hp == member.MaxHp)
            {
                spent = true;
            }
            else
            {
                // Restores Factor times 50, wrapped to 16 bits and then capped by the clamp below:
                // Hp 90 of 120 with Factor 1 becomes 140, then 120. Ep follows the same pattern
                // with Factor times 10.
                member.Hp = (member.Hp + factor * 50) & 0xffffL;
            }
        }
        if ((flags & 0x4000) != 0)
        {
            if (member.Ep == member.MaxEp)
            {
                refused = true;
            }
            else
            {
                member.Ep = (member.Ep + factor * 10) & 0xffffL;
            }
        }
        if (member.Hp > member.MaxHp)
        {
            member.Hp = member.MaxHp;
        }
        if (member.Ep > member.MaxEp)
        {
            member.Ep = member.MaxEp;
        }
        if ((flags & 4) != 0)
        {
            if ((stats & 0x8000) != 0)
            {
                member.Attack = (member.Attack + factor) & 0xff;
            }
            if ((stats & 0x4000) != 0)
            {
                member.Defence = (member.Defence + factor) & 0xff;
            }
            if ((stats & 0x2000) != 0)
            {
                member.Ether = (member.Ether + factor) & 0xff;
            }
            if ((stats & 0x1000) != 0)
            {
                member.EtherDefence = (member.EtherDefence + factor) & 0xff;
            }
            if ((stats & 0x800) != 0)
            {
                member.MaxHp = (member.MaxHp + factor) & 0xffffL;
            }
            if ((stats & 0x400) != 0)
            {
                member.MaxEp = (member.MaxEp + factor) & 0xffffL;
            }
            // Each boosted value was wrapped to 8 or 16 bits above. These caps then hold the four
            // stats at 200, MaxHp at 999 and MaxEp at 99; for example, Attack 195 with Factor 10
            // gives 205, then 200.
            member.Attack = Math.Min(member.Attack, 200);
            member.Defence = Math.Min(member.Defence, 200);
            member.Ether = Math.Min(member.Ether, 200);
            member.EtherDefence = Math.Min(member.EtherDefence, 200);
            member.MaxHp = Math.Min(member.MaxHp, 999L);
            member.MaxEp = Math.Min(member.MaxEp, 99L);
        }
        if ((flags & 2) != 0)
        {
            // The low byte of Mask is the amount. Mask bit 0x8000 adds it, wrapped to 8 bits and
            // capped at 200; otherwise it is subtracted with a floor of 0, so 5 minus 8 gives 0.
            var amount = stats & 0xff;
            member.WeightExtra = (stats & 0x8000) != 0
                ? Math.Min((member.WeightExtra + amount) & 0xff, 200)
                : member.WeightExtra < amount
                    ? 0
                    : member.WeightExtra - amount;
        }
        // With both restore bits set, both Hp and Ep must have been full; with one bit set, only
        // that value counts. Items with neither bit always return false.
        return (flags & 0xc000) switch
        {
            0x8000 => spent,
            0x4000 => refused,
            0xc000 => spent && refused,
            _ => false,
        };
    }
}
