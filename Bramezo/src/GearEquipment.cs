/*
 * Loads fixed-size equipment tables from a JSON element and derives a gear's stats from its chosen
 * frame, engine, armour, accessories and weapons. A gear whose FrameId is negative first gets its
 * default loadout from the Defaults row at its id. The recalculation methods then copy table
 * values onto the GearState, reset and re-sum the accessory bonuses, and fill the weapon slots.
 * Recalculate clamps current HP and fuel to the new maxima. The menu path also refreshes a linked
 * gear that shares the accessories, and RecalculateMenu copies weapon choices to it for gears 4
 * and 5; RecalculateCardLoad restores HP, fuel and weight capacity afterwards.
 */
using System.Numerics;
using System.Text.Json;

namespace Bramezo;

/// <summary>Loads and applies the original Gear equipment tables.</summary>
public sealed class GearEquipmentCatalog
{
    /// <summary>
    /// Filled once by the constructor; ids stored on a GearState index these arrays directly, so
    /// each id must lie inside the validated table length.
    /// </summary>
    private readonly GearFrame[] _frames;
    private readonly GearEngine[] _engines;
    private readonly GearArmour[] _armour;
    private readonly GearAccessory[] _accessories;
    private readonly GearWeapon[] _weapons;
    private readonly GearEquipmentDefault[] _defaults;
    private readonly string[] _pilotNames;

    /// <summary>
    /// Must equal the number of Defaults rows; the constructor rejects any other count.
    /// </summary>
    public const int Gears = 20;
    public const int ChuChu = 7;
    public const int PatchedGear = 9;
    public const int PatchedPilot = 10;

    /// <summary>
    /// Uses capacityBefore only while accessories are re-summed, so the weight penalty is computed
    /// against it. Current HP, fuel and the gear's own weight capacity are saved first and written
    /// back at the end, so only the derived stats change.
    /// </summary>
    public void RecalculateCardLoad(BramezoWorld world, int id, CharacterState pilot, int capacityBefore)
    {
        GearState gear=world.GearRecord(id,InitializeMenuFields);
        // Harmless if the record was already set up, because InitializeEquipment returns at once
        // when FrameId is non-negative.
        InitializeMenuFields(gear);
        long hp=gear.Hp,fuel=gear.Fuel;
        int responseCapacity=gear.WeightCapacity;
        GearFrame frame=Frames[gear.FrameId];
        gear.Hp=gear.MaxHp=frame.MaxHp;
        gear.Agility=frame.Agility;
        gear.FrameAttribute9e=frame.Attribute9e;
        gear.FrameAttribute9d=frame.Attribute9d;
        gear.FrameAttribute9f=frame.Attribute9f;
        GearArmour armour=Armour[gear.ArmourId];
        gear.Armour=armour.Defence;
        gear.EtherDefence=armour.EtherDefence;
        GearEngine engine=Engines[gear.EngineId];
        gear.MaxFuel=engine.MaxFuel;
        gear.EngineOutput=engine.Output;
        gear.EngineScale=engine.Scale;
        gear.EngineResponse=gear.PowerScale=engine.Response;
        gear.WeightCapacity=capacityBefore;
        MenuAccessories(gear,pilot);
        gear.Fuel=fuel;
        gear.Hp=hp;
        gear.WeightCapacity=responseCapacity;
    }

    /// <summary>
    /// Callers can read the rows but cannot replace them.
    /// </summary>
    public ReadOnlySpan<GearFrame> Frames => _frames;
    public ReadOnlySpan<GearEngine> Engines => _engines;
    public ReadOnlySpan<GearArmour> Armour => _armour;
    public ReadOnlySpan<GearAccessory> Accessories => _accessories;
    public ReadOnlySpan<GearWeapon> Weapons => _weapons;
    public ReadOnlySpan<GearEquipmentDefault> Defaults => _defaults;
    public string PilotName(int id) => _pilotNames[id];

    public GearEquipmentCatalog(JsonElement source)
    {
        // Only schema 1 is accepted; any other value fails before any table is read.
        if(source.GetProperty("Schema").GetInt32()!=1) throw new ArgumentException("Unsupported Gear equipment schema.");
        _frames=JsonSerializer.Deserialize<GearFrame[]>(source.GetProperty("Frames"))!;
        _engines=JsonSerializer.Deserialize<GearEngine[]>(source.GetProperty("Engines"))!;
        _armour=JsonSerializer.Deserialize<GearArmour[]>(source.GetProperty("Armour"))!;
        _accessories=JsonSerializer.Deserialize<GearAccessory[]>(source.GetProperty("Accessories"))!;
        _weapons=JsonSerializer.Deserialize<GearWeapon[]>(source.GetProperty("Weapons"))!;
        _pilotNames=JsonSerializer.Deserialize<string[]>(source.GetProperty("PilotNames"))!;
        _defaults=JsonSerializer.Deserialize<GearEquipmentDefault[]>(source.GetProperty("Defaults"))!;
        // Every table has a fixed size, so a JSON file with extra or missing rows is rejected
        // rather than partly used.
        if(Frames.Length!=180||Engines.Length!=150||Armour.Length!=150||Accessories.Length!=150||Weapons.Length!=100||_defaults.Length!=Gears) throw new ArgumentException("Invalid original Gear equipment table capacities.");
        // Passes two columns taken from the default rows, kept in the same order so index i still
        // refers to gear i.
        GearKernelRecords.Register(Array.ConvertAll(_defaults,row=>row.Attribute74),Array.ConvertAll(_defaults,row=>row.SecondGun));
    }

    public void InitializeEquipment(GearState gear)
    {
        // A negative FrameId marks a gear that has never been equipped; any other value keeps the
        // current loadout untouched.
        if(gear.FrameId>=0) return;
        // The unsigned cast catches negative ids and ids of 20 or more in one test; for example,
        // -1 becomes 4294967295.
        if((uint)gear.Id>=_defaults.Length) throw new ArgumentException("The pilot has no original Gear assignment.");
        GearEquipmentDefault row=_defaults[gear.Id];
        gear.FrameId=row.Frame;gear.EngineId=row.Engine;gear.ArmourId=row.Armour;
        gear.WeaponId=row.Weapon;gear.PrimaryWeaponId=row.PrimaryWeapon;gear.SecondaryWeaponId=row.SecondaryWeapon;gear.TertiaryWeaponId=row.TertiaryWeapon;
        gear.WeightCapacity=row.WeightCapacity;
        // Copies exactly three slots, so both accessory arrays need at least three entries.
        for(int key=0;key<3;key++) gear.Accessories[key]=row.Accessories[key];
    }

    /// <summary>
    /// Order matters: equipment must exist before the tables are indexed, and HP and fuel are
    /// clamped right after their maxima change. For example, HP 900 under a new MaxHp of 700
    /// becomes 700.
    /// </summary>
    public void Recalculate(CharacterState pilot)
    {
        GearState g=pilot.Gear;
        InitializeEquipment(g);
        GearFrame frame=Frames[g.FrameId];
        g.MaxHp=frame.MaxHp;g.Weight=frame.Weight;g.Agility=frame.Agility;
        g.FrameAttribute9d=frame.Attribute9d;g.FrameAttribute9e=frame.Attribute9e;g.FrameAttribute9f=frame.Attribute9f;
        g.Hp=Math.Min(g.Hp,g.MaxHp);
        GearEngine engine=Engines[g.EngineId];
        g.MaxFuel=engine.MaxFuel;g.EngineOutput=engine.Output;g.EngineScale=engine.Scale;g.EngineResponse=g.PowerScale=engine.Response;
        g.Fuel=Math.Min(g.Fuel,g.MaxFuel);
        GearArmour armour=Armour[g.ArmourId];g.Armour=armour.Defence;g.EtherDefence=armour.EtherDefence;
        // Ether amplification is left out here, so Attribute54 stays zero, and the command flag is
        // cleared regardless of which gear the pilot holds.
        ApplyAccessories(g,pilot,56191,false,false);
        ApplyWeapons(g);
    }

    /// <summary>
    /// Every accessory-derived field is zeroed before the sums, so calling this repeatedly gives
    /// the same result rather than adding up.
    /// </summary>
    private void ApplyAccessories(GearState gear,CharacterState pilot,int abilitiesMask,bool includeEtherAmp,bool clearCommandOnlyIfHeld)
    {
        gear.AbilityFlags=gear.AccessoryWeight=gear.EtherDefenceBonus=gear.ArmourBonus=0;
        gear.SpecialOptions=gear.Attribute4e=gear.PowerBonus=gear.AccuracyBonus=0;
        gear.ElementFire=gear.ElementWater=gear.ElementWind=gear.ElementEarth=gear.AilmentMask=0;
        gear.Attribute54=gear.Attribute55=gear.Attribute56=gear.Attribute57=gear.Status7e=gear.Status82=0;
        Array.Clear(gear.StatusDurations);
        // Keeps only the top four bits of Status86; the lower bits are rebuilt from accessory
        // effects.
        gear.Status86&=0xf000;
        // The caller's mask decides which ability bits survive before effects 6 to 8 may set them
        // again.
        pilot.Abilities2 &= abilitiesMask;
        foreach(int id in gear.Accessories)
        {
            GearAccessory part=Accessories[id];
            gear.ArmourBonus+=part.Defence;gear.EtherDefenceBonus+=part.EtherDefence;gear.AccessoryWeight+=part.Weight;
            gear.AccuracyBonus+=part.Accuracy;gear.PowerBonus+=part.Power;if(includeEtherAmp) gear.Attribute54+=part.EtherAmp;
            gear.ElementFire+=part.Fire;gear.ElementWater+=part.Water;gear.ElementWind+=part.Wind;gear.ElementEarth+=part.Earth;
            switch(part.Effect)
            {
                case 1:gear.Status7e|=part.EffectValue;break;
                case 2:gear.Status82|=part.EffectValue;break;
                case 3:gear.Status86|=part.EffectValue;break;
                // Bit 15 maps to duration index 0. For example, EffectValue 0x8001 adds Duration
                // to indices 0 and 15.
                case 4:gear.AilmentMask|=part.EffectValue;for(int bit=0;bit<16;bit++) if((part.EffectValue&(1<<(15-bit)))!=0) gear.StatusDurations[bit]+=part.Duration;break;
                case 5:gear.SpecialOptions+=(byte)part.EffectValue;break;
                // Effects 6 to 8 grant a bit only when both bits of the paired ability are already
                // set.
                case 6:if((pilot.Abilities2&0x1800)==0x1800) pilot.Abilities2|=0x400;break;
                case 7:if((pilot.Abilities2&0x300)==0x300) pilot.Abilities2|=0x80;break;
                case 8:if((pilot.Abilities2&0x60)==0x60) pilot.Abilities2|=0x10;break;
                // Effect 9 sets the ability flags and then also adds its value to Attribute56, as
                // effect 10 does.
                case 9:gear.AbilityFlags|=part.EffectValue;goto case 10;
                case 10:gear.Attribute56+=(byte)part.EffectValue;break;
                case 11:gear.Attribute57+=(byte)part.EffectValue;break;
            }
        }
        // Integer division by 120, minus capacity, halved and floored at zero. For example, weight
        // 600 and capacity 2 give (5-2)/2 = 1.
        gear.WeightPenalty=(byte)Math.Max(0,(gear.AccessoryWeight/120-gear.WeightCapacity)/2);
        if(gear.SpecialOptions!=0) pilot.GearCommandFlags|=0x8000;
        else if(!clearCommandOnlyIfHeld || pilot.Gear.Id==gear.Id) pilot.GearCommandFlags&=0x7fff;
    }

    private void ApplyWeapons(GearState gear)
    {
        // The main weapon fills slot 0 and all four flag bytes, one byte per slot.
        GearWeapon weapon=Weapons[gear.WeaponId];
        gear.PowerTrait0=weapon.PowerTrait;gear.WeaponStatusMask0=weapon.StatusMask;gear.WeaponAccuracy0=weapon.Accuracy;gear.WeaponStatusChance0=weapon.StatusChance;
        gear.WeaponFlags0=(byte)weapon.Flags;gear.WeaponFlags1=(byte)(weapon.Flags>>8);gear.WeaponFlags2=(byte)(weapon.Flags>>16);gear.WeaponFlags3=(byte)(weapon.Flags>>24);
        // A guaranteed status keeps the low twelve bits of Status86 and ORs in the weapon's mask.
        if(weapon.StatusChance==100) gear.Status86=(gear.Status86&0x0fff)|weapon.StatusMask;
        // Gears 5 and 13 take three separately chosen weapons. Flag byte 0 stays from the main
        // weapon, and each later slot takes only its own byte from its weapon's Flags.
        if(gear.Id is 5 or 13){
            weapon=Weapons[gear.PrimaryWeaponId];
            gear.PowerTrait0=weapon.PowerTrait;gear.WeaponStatusMask0=weapon.StatusMask;gear.WeaponAccuracy0=weapon.Accuracy;gear.WeaponStatusChance0=weapon.StatusChance;
            gear.WeaponFlags1=(byte)(weapon.Flags>>8);
            weapon=Weapons[gear.SecondaryWeaponId];
            gear.PowerTrait1=weapon.PowerTrait;gear.WeaponStatusMask1=weapon.StatusMask;gear.WeaponAccuracy1=weapon.Accuracy;gear.WeaponStatusChance1=weapon.StatusChance;
            gear.WeaponFlags2=(byte)(weapon.Flags>>16);
            weapon=Weapons[gear.TertiaryWeaponId];
            gear.PowerTrait2=weapon.PowerTrait;gear.WeaponStatusMask2=weapon.StatusMask;gear.WeaponAccuracy2=weapon.Accuracy;gear.WeaponStatusChance2=weapon.StatusChance;
            gear.WeaponFlags3=(byte)(weapon.Flags>>24);
        }
    }
    /// <summary>
    /// Indexed by gear id 0 to 6; gear i shares accessories with gear LinkedGears[i], so gear 4
    /// links to 12.
    /// </summary>
    public static ReadOnlySpan<byte> LinkedGears=>[1,15,10,11,12,13,14];
    /// <summary>
    /// One pilot per gear id, 20 entries, matching Gears.
    /// </summary>
    public static ReadOnlySpan<byte> PilotMap=>[0,0,1,2,3,4,5,7,8,6,1,9,3,4,5,0,9,15,15,15];

    /// <summary>
    /// With patched set, gear 9 maps to pilot 10 instead of PilotMap[9], which is 6.
    /// </summary>
    public static int Pilot(int gear, bool patched) => gear==PatchedGear&&patched?PatchedPilot:PilotMap[gear];

    public void InitializeMenuFields(GearState gear) => InitializeEquipment(gear);
    public GearState Record(BramezoWorld world,int id) => world.GearRecord(id,InitializeMenuFields);
    /// <summary>
    /// Frame, engine and armour are not re-read here; only accessories and weapons are refreshed,
    /// first for this gear and then for its linked gear.
    /// </summary>
    public void RecalculateMenu(BramezoWorld world,GearState gear,bool patched)
    {
        InitializeMenuFields(gear);MenuAccessories(gear,world.Roster.Get(Pilot(gear.Id,patched)));MenuWeapons(gear);
        // Gears outside 0 to 6, including negative ids, have no linked gear.
        if((uint)gear.Id>=(uint)LinkedGears.Length) return;
        int linked=LinkedGears[gear.Id];GearState linkedState=Record(world,linked);InitializeMenuFields(linkedState);
        gear.Accessories.CopyTo(linkedState.Accessories,0);MenuAccessories(linkedState,world.Roster.Get(Pilot(linked,patched)));
        // Gear 4 also passes its weapon to the linked gear, and gear 5 passes its whole weapon
        // set, including the second gun.
        if(gear.Id==4){linkedState.WeaponId=gear.WeaponId;MenuWeapons(linkedState);}
        if(gear.Id==5){linkedState.WeaponId=gear.WeaponId;linkedState.SecondGunId=gear.SecondGunId;linkedState.PrimaryWeaponId=gear.PrimaryWeaponId;linkedState.SecondaryWeaponId=gear.SecondaryWeaponId;linkedState.TertiaryWeaponId=gear.TertiaryWeaponId;MenuWeapons(linkedState);}
    }
    /// <summary>
    /// Menu mode counts ether amplification and clears the command flag only for the gear the pilot
    /// holds.
    /// </summary>
    private void MenuAccessories(GearState gear,CharacterState pilot)=>ApplyAccessories(gear,pilot,0xfb6f,true,true);
    private void MenuWeapons(GearState gear)=>ApplyWeapons(gear);
}

/// <summary>
/// Frame and engine rows are deserialized by matching JSON property names to these constructor
/// parameters.
/// </summary>
public readonly record struct GearFrame(string Name,string Description,uint Flags,int Price,uint MaxHp,int Weight,int Agility,int Attribute9d,int Attribute9e,int Attribute9f);
public readonly record struct GearEngine(string Name,string Description,uint Flags,int Price,int MaxFuel,int Output,int Scale,int Response);
