/*
 * Defines gear records, works out the stats a menu shows for a gear, holds shop dialogue and list
 * state, and loads a checked merchant stock list from JSON. Display reads the world's overwrite
 * flags and its roster. It uses them to pick the pilot whose ether defence is added in. Gear 7
 * first takes its stats from roster character 7. The catalog constructor throws before any bad
 * stock can be used.
 */
using System;
using System.Numerics;

namespace Bramezo;

public readonly record struct GearEquipmentDefault(
    int Frame,
    int Engine,
    int PrimaryWeapon,
    int SecondaryWeapon,
    int TertiaryWeapon,
    int Armour,
    int[] Accessories,
    int Weapon,
    int WeightCapacity,
    int SecondGun = 0,
    int Attribute74 = 0);

public readonly record struct GearDisplayStats(
    long Hp,
    long MaxHp,
    int Defence,
    int EtherDefence,
    int Weight,
    int Fuel,
    int MaxFuel,
    int Attack,
    int Response,
    int Agility,
    int EtherAmp);

public static class GearMenuRules
{
    /// <summary>
    /// The ref flag is only ever set to true here, never cleared, so a true passed in stays true
    /// and reaches the pilot lookup.
    /// </summary>
    public static GearDisplayStats Display(BramezoWorld world, GearState gear, ref bool patched)
    {
        if ((world.RecordOverwrites & 4096) != 0)
            patched = true;
        if (gear.Id == 7)
        {
            CharacterState shade = world.Roster.Get(7);
            // Roster HP is scaled by 50, so a character with 100 HP gives the gear 5000.
            gear.Hp = shade.Hp * 50L;
            gear.MaxHp = shade.MaxHp * 50L;
            gear.EngineOutput = (shade.Attack + shade.AttackBonus) & 0xff;
            // The product is cut to 16 bits: defence 6000 times 12 is 72000, which wraps to 6464.
            gear.Armour = ((shade.Defence + shade.DefenceBonus) * 12) & 0xffff;
            gear.EtherDefence = ((shade.EtherDefence + shade.EtherDefenceBonus) * 6) & 0xffff;
            gear.Agility = (shade.Agility + shade.AgilityBonus) & 0xff;
        }

        CharacterState pilot = world.Roster.Get(GearEquipmentCatalog.Pilot(gear.Id, patched));
        // Gears 5 and 13 take 60% of the sum of two traits, rounded down by integer division: 40
        // plus 60 gives 60.
        int powerTrait = gear.Id is 5 or 13
            ? (gear.PowerTrait0 + gear.PowerTrait2) * 6 / 10
            : gear.PowerTrait0;
        // Each stat is masked to 8 or 16 bits, so it wraps instead of going negative: agility 10
        // minus a penalty of 12 shows as 254.
        return new(
            gear.Hp,
            gear.MaxHp,
            (gear.Armour + gear.ArmourBonus) & 0xffff,
            (pilot.EtherDefence + pilot.EtherDefenceBonus + gear.EtherDefenceBonus + gear.EtherDefence) & 0xffff,
            (gear.Weight + gear.AccessoryWeight) & 0xffff,
            (int)gear.Fuel,
            (int)gear.MaxFuel,
            (gear.EngineOutput * (gear.Attribute74 + gear.Attribute56) + powerTrait) & 0xffff,
            (gear.FrameAttribute9f + gear.PowerBonus) & 0xff,
            (gear.Agility - gear.WeightPenalty) & 0xff,
            (gear.FrameAttribute9e + gear.Attribute54) & 0xff);
    }
}

public readonly record struct GearStockEntry(GearPartKind Kind, int Item);

public sealed class GearShopQuestion
{
    /// <summary>
    /// The default of 0xff holds unless an initializer sets another value.
    /// </summary>
    public int Second { get; init; } = 0xff;
    public int Message { get; set; }
    public bool Cursor { get; set; }
    public bool Yes { get; set; }
    public uint? Total { get; init; }
    public GearShopAnswer Answer { get; init; }
}

public sealed class GearShopSale
{
    public int Kind { get; init; }
    public int[] Items { get; init; } = [];
    public int[] Held { get; init; } = [];
    public int[] Chosen { get; init; } = [];
    public int Scroll;
    public int Cursor;
    public uint Total;
    public uint After;

    /// <summary>
    /// Gives 0 once scroll plus cursor passes the end of the item list.
    /// </summary>
    public int CursorItem => Scroll + Cursor >= Items.Length ? 0 : Items[Scroll + Cursor];
}

public sealed class GearShopList
{
    public int Kind { get; init; }
    public bool Tune { get; init; }
    public int[] Items { get; init; } = [];
    /// <summary>
    /// Fixed at 20 slots, whatever the length of Items.
    /// </summary>
    public readonly int[] Chosen = new int[20];
    public int Scroll;
    public int Cursor;
    public uint Cost;
    public uint Left;
    public uint TradeIn;

    public int CursorItem => Scroll + Cursor >= Items.Length ? 0 : Items[Scroll + Cursor];
}

public sealed class GearMerchantCatalog
{
    private readonly GearStockEntry[] _stock;

    public GearMerchantCatalog(System.Text.Json.JsonElement source)
    {
        Merchant = source.GetProperty("Merchant").GetInt32();
        // The unsigned cast makes negative merchants fail this check too.
        if ((uint)Merchant >= 30)
            throw new ArgumentException("Invalid original Gear merchant.");
        _stock = System.Text.Json.JsonSerializer.Deserialize<GearStockEntry[]>(source.GetProperty("Stock"))!;
        if (_stock.Length > 100)
            throw new ArgumentException("Invalid original Gear stock capacity.");
        foreach (GearStockEntry entry in _stock)
        {
            // Kinds above 4 are rejected. Frames must be below 180, weapons below 100 and other
            // kinds below 150.
            if ((byte)entry.Kind > 4 || entry.Item < 0 || entry.Item
                >= (entry.Kind == GearPartKind.Frame ? 180
                : entry.Kind == GearPartKind.Weapon ? 100
                : 150))
            {
                throw new ArgumentException("Invalid original Gear stock item.");
            }
        }
    }

    public int Merchant { get; }
    public ReadOnlySpan<GearStockEntry> Stock => _stock;
}
