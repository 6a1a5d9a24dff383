/*
 * Holds one Gear's equipment ids, battle modifiers, six encounter-aware status values and resource
 * totals, and converts them to and from a JSON object. Most fields are plain public data. The six
 * StatusN properties route every read and write through a private StatusValue, passing the shared
 * InEncounter flag, so what they report or store depends on whether an encounter is active at the
 * call. SecondGunId and Attribute74 are looked up lazily from GearKernelRecords by Id, but saves
 * carry only their stored field. ReadSave matches properties by name, so it doesn't depend on
 * WriteSave's order, and it supplies defaults for most absent properties.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json;

namespace Bramezo;

/// <summary>
/// A Gear's equipment, battle modifiers, status values and resources,
/// with their save-file form.
/// </summary>
public sealed class GearState
{
    /// <summary>
    /// -1 is the default before any load; ReadSave always requires an Id, so a loaded Gear takes
    /// whatever the save holds.
    /// </summary>
    public int Id = -1;
    /// <summary>
    /// -1 is also the value ReadSave assigns when the save has no FrameId.
    /// </summary>
    public int FrameId = -1;
    /// <summary>
    /// Fixed at three entries. ReadSave rejects a saved array of any other length and leaves this
    /// one unchanged when the property is absent.
    /// </summary>
    public int[] Accessories { get; } = new int[3];
    /// <summary>
    /// Sixteen entries, kept in step with the length check in ReadSave. The array reference never
    /// changes, only its elements.
    /// </summary>
    public int[] StatusDurations { get; } = new int[16];
    public int EngineId, PrimaryWeaponId, SecondaryWeaponId, TertiaryWeaponId,
               ArmourId, WeaponId;
    public int EngineScale, EngineResponse, ArmourBonus, EtherDefenceBonus,
               AccessoryWeight, AbilityFlags;
    public int WeightPenalty, AccuracyBonus, PowerBonus, Attribute4e,
               SpecialOptions, ElementFire, ElementWater, ElementWind,
               ElementEarth, Attribute54, Attribute55, Attribute56, Attribute57;
    public int WeaponFlags0, WeaponFlags1, WeaponFlags2, WeaponFlags3,
               Weight, AilmentMask, EtherDefence, WeightCapacity;
    /// <summary>
    /// Each backing value is read with Current and written with Set, both given InEncounter, and
    /// EndEncounter calls Retire on all six.
    /// </summary>
    private StatusValue _status7c, _status7e, _status80, _status82,
        _status84, _status86;
    /// <summary>
    /// Neither written to nor read from the save. A loaded Gear keeps whatever flag it had before
    /// ReadSave, and the StatusN setters called in ReadSave see that flag.
    /// </summary>
    internal bool InEncounter;
    /// <summary>
    /// A negative value means not yet looked up; the getter asks GearKernelRecords on first read.
    /// </summary>
    private int _secondGunId = -1;
    private int _attribute74 = -1;
    public int Status7e
    {
        get => _status7e.Current(InEncounter);
        set => _status7e.Set(value, InEncounter);
    }
    public int SecondGunId
    {
        get
        {
            // Only a negative value triggers the lookup, which is passed Id and the current
            // negative value. If the lookup returns a negative number nothing is cached and the
            // next read asks again. A non-negative result sticks until the setter replaces it.
            if (_secondGunId < 0)
                _secondGunId = GearKernelRecords.SecondGun(Id, _secondGunId);
            return _secondGunId;
        }
        // Setting -1, as ReadSave does when the save lacks the property, returns the property to
        // the unresolved state, so the next read goes to GearKernelRecords.
        set => _secondGunId = value;
    }
    public int Attribute74
    {
        get
        {
            // Same lazy rule as SecondGunId. For example, with Id 5 and the field at -1, the first
            // read stores GearKernelRecords.Attribute74(5, -1). Later reads return that value
            // without another lookup, provided it is non-negative.
            if (_attribute74 < 0)
                _attribute74 = GearKernelRecords.Attribute74(Id, _attribute74);
            return _attribute74;
        }
        set => _attribute74 = value;
    }
    // Saves carry the stored value, -1 when it was never resolved.
    internal int SavedSecondGunId => _secondGunId;
    internal int SavedAttribute74 => _attribute74;
    public int FrameAttribute9c, FrameAttribute9d, FrameAttribute9e,
               FrameAttribute9f;
    public int WeaponStatusMask0, WeaponAccuracy0, WeaponStatusChance0,
               WeaponStatusMask1, WeaponAccuracy1, WeaponStatusChance1,
               WeaponStatusMask2, WeaponAccuracy2, WeaponStatusChance2;
    public int Status7c
    {
        get => _status7c.Current(InEncounter);
        set => _status7c.Set(value, InEncounter);
    }
    /// <summary>
    /// Kept as long, unlike the other stats. ReadSave reads them with GetInt64 and rejects
    /// negatives.
    /// </summary>
    public long Hp, MaxHp, Fuel, MaxFuel;
    public int Status80
    {
        get => _status80.Current(InEncounter);
        set => _status80.Set(value, InEncounter);
    }
    public int Agility, EngineOutput, PowerScale, Armour;
    public int Status82
    {
        get => _status82.Current(InEncounter);
        set => _status82.Set(value, InEncounter);
    }
    public int PowerTrait0, PowerTrait1, PowerTrait2;
    public int Status84
    {
        get => _status84.Current(InEncounter);
        set => _status84.Set(value, InEncounter);
    }
    public int Status86
    {
        get => _status86.Current(InEncounter);
        set => _status86.Set(value, InEncounter);
    }

    /// <summary>
    /// Clears InEncounter before retiring, so later StatusN reads and writes pass false to Current
    /// and Set.
    /// </summary>
    internal void EndEncounter()
    {
        InEncounter = false;
        _status7c.Retire();
        _status7e.Retire();
        _status80.Retire();
        _status82.Retire();
        _status84.Retire();
        _status86.Retire();
    }

    /// <summary>
    /// Writes one JSON object; the caller owns the writer and must position it, for example inside
    /// an array or after a property name. StatusN values are taken through their getters, so they
    /// reflect InEncounter at the time of the call.
    /// </summary>
    public void WriteSave(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("Id", Id);
        writer.WriteNumber("FrameId", FrameId);
        writer.WriteNumber("EngineId", EngineId);
        writer.WriteNumber("PrimaryWeaponId", PrimaryWeaponId);
        writer.WriteNumber("SecondaryWeaponId", SecondaryWeaponId);
        writer.WriteNumber("TertiaryWeaponId", TertiaryWeaponId);
        writer.WriteNumber("ArmourId", ArmourId);
        writer.WriteNumber("WeaponId", WeaponId);
        writer.WriteNumber("EngineScale", EngineScale);
        writer.WriteNumber("EngineResponse", EngineResponse);
        writer.WriteNumber("ArmourBonus", ArmourBonus);
        writer.WriteNumber("EtherDefenceBonus", EtherDefenceBonus);
        writer.WriteNumber("AccessoryWeight", AccessoryWeight);
        writer.WriteNumber("AbilityFlags", AbilityFlags);
        writer.WriteNumber("WeightPenalty", WeightPenalty);
        writer.WriteNumber("AccuracyBonus", AccuracyBonus);
        writer.WriteNumber("PowerBonus", PowerBonus);
        writer.WriteNumber("Attribute4e", Attribute4e);
        writer.WriteNumber("SpecialOptions", SpecialOptions);
        writer.WriteNumber("ElementFire", ElementFire);
        writer.WriteNumber("ElementWater", ElementWater);
        writer.WriteNumber("ElementWind", ElementWind);
        writer.WriteNumber("ElementEarth", ElementEarth);
        writer.WriteNumber("Attribute54", Attribute54);
        writer.WriteNumber("Attribute55", Attribute55);
        writer.WriteNumber("Attribute56", Attribute56);
        writer.WriteNumber("Attribute57", Attribute57);
        writer.WriteNumber("WeaponFlags0", WeaponFlags0);
        writer.WriteNumber("WeaponFlags1", WeaponFlags1);
        writer.WriteNumber("WeaponFlags2", WeaponFlags2);
        writer.WriteNumber("WeaponFlags3", WeaponFlags3);
        writer.WriteNumber("Weight", Weight);
        writer.WriteNumber("AilmentMask", AilmentMask);
        writer.WriteNumber("EtherDefence", EtherDefence);
        writer.WriteNumber("WeightCapacity", WeightCapacity);
        // Status7e appears among the plain fields here and Status7c further down. The reader looks
        // both up by name, so their position has no effect on loading.
        writer.WriteNumber("Status7e", Status7e);
        writer.WriteNumber("FrameAttribute9c", FrameAttribute9c);
        writer.WriteNumber("FrameAttribute9d", FrameAttribute9d);
        writer.WriteNumber("FrameAttribute9e", FrameAttribute9e);
        writer.WriteNumber("FrameAttribute9f", FrameAttribute9f);
        writer.WriteNumber("WeaponStatusMask0", WeaponStatusMask0);
        writer.WriteNumber("WeaponAccuracy0", WeaponAccuracy0);
        writer.WriteNumber("WeaponStatusChance0", WeaponStatusChance0);
        writer.WriteNumber("WeaponStatusMask1", WeaponStatusMask1);
        writer.WriteNumber("WeaponAccuracy1", WeaponAccuracy1);
        writer.WriteNumber("WeaponStatusChance1", WeaponStatusChance1);
        writer.WriteNumber("WeaponStatusMask2", WeaponStatusMask2);
        writer.WriteNumber("WeaponAccuracy2", WeaponAccuracy2);
        writer.WriteNumber("WeaponStatusChance2", WeaponStatusChance2);
        // Uses the raw field rather than the property, so saving never triggers a kernel lookup
        // and an unresolved -1 is kept as -1.
        writer.WriteNumber("SecondGunId", SavedSecondGunId);
        writer.WriteNumber("Attribute74", SavedAttribute74);
        // Both arrays are written in full, three and sixteen numbers, matching the counts ReadSave
        // demands.
        writer.WriteStartArray("Accessories");
        foreach (var value in Accessories)
            writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteStartArray("StatusDurations");
        foreach (var value in StatusDurations)
            writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteNumber("Hp", Hp);
        writer.WriteNumber("MaxHp", MaxHp);
        writer.WriteNumber("Fuel", Fuel);
        writer.WriteNumber("MaxFuel", MaxFuel);
        writer.WriteNumber("Status7c", Status7c);
        writer.WriteNumber("Agility", Agility);
        writer.WriteNumber("EngineOutput", EngineOutput);
        writer.WriteNumber("PowerScale", PowerScale);
        writer.WriteNumber("Armour", Armour);
        writer.WriteNumber("PowerTrait0", PowerTrait0);
        writer.WriteNumber("PowerTrait1", PowerTrait1);
        writer.WriteNumber("PowerTrait2", PowerTrait2);
        writer.WriteNumber("Status80", Status80);
        writer.WriteNumber("Status82", Status82);
        writer.WriteNumber("Status84", Status84);
        writer.WriteNumber("Status86", Status86);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Overwrites this Gear in place from one saved object. Id, Hp, MaxHp, Fuel, MaxFuel, Status7c
    /// and Agility are required, and GetProperty throws if any is absent. Every other number falls
    /// back to 0, except FrameId, SecondGunId and Attribute74, which fall back to -1. A throw
    /// partway through leaves the fields assigned before it changed.
    /// </summary>
    public void ReadSave(JsonElement source)
    {
        Id = source.GetProperty("Id").GetInt32();
        // A missing FrameId gives -1, matching the field's default rather than 0.
        FrameId = source.TryGetProperty("FrameId", out var frameId) ? frameId.GetInt32() : -1;
        EngineId = source.TryGetProperty("EngineId", out var engineId) ? engineId.GetInt32() : 0;
        PrimaryWeaponId = source.TryGetProperty("PrimaryWeaponId", out var primaryWeaponId) ? primaryWeaponId.GetInt32() : 0;
        SecondaryWeaponId = source.TryGetProperty("SecondaryWeaponId", out var secondaryWeaponId) ? secondaryWeaponId.GetInt32() : 0;
        TertiaryWeaponId = source.TryGetProperty("TertiaryWeaponId", out var tertiaryWeaponId) ? tertiaryWeaponId.GetInt32() : 0;
        ArmourId = source.TryGetProperty("ArmourId", out var armourId) ? armourId.GetInt32() : 0;
        WeaponId = source.TryGetProperty("WeaponId", out var weaponId) ? weaponId.GetInt32() : 0;
        EngineScale = source.TryGetProperty("EngineScale", out var engineScale) ? engineScale.GetInt32() : 0;
        EngineResponse = source.TryGetProperty("EngineResponse", out var engineResponse) ? engineResponse.GetInt32() : 0;
        ArmourBonus = source.TryGetProperty("ArmourBonus", out var armourBonus) ? armourBonus.GetInt32() : 0;
        EtherDefenceBonus = source.TryGetProperty("EtherDefenceBonus", out var etherDefenceBonus) ? etherDefenceBonus.GetInt32() : 0;
        AccessoryWeight = source.TryGetProperty("AccessoryWeight", out var accessoryWeight) ? accessoryWeight.GetInt32() : 0;
        AbilityFlags = source.TryGetProperty("AbilityFlags", out var abilityFlags) ? abilityFlags.GetInt32() : 0;
        WeightPenalty = source.TryGetProperty("WeightPenalty", out var weightPenalty) ? weightPenalty.GetInt32() : 0;
        AccuracyBonus = source.TryGetProperty("AccuracyBonus", out var accuracyBonus) ? accuracyBonus.GetInt32() : 0;
        PowerBonus = source.TryGetProperty("PowerBonus", out var powerBonus) ? powerBonus.GetInt32() : 0;
        Attribute4e = source.TryGetProperty("Attribute4e", out var attribute4e) ? attribute4e.GetInt32() : 0;
        SpecialOptions = source.TryGetProperty("SpecialOptions", out var specialOptions) ? specialOptions.GetInt32() : 0;
        ElementFire = source.TryGetProperty("ElementFire", out var elementFire) ? elementFire.GetInt32() : 0;
        ElementWater = source.TryGetProperty("ElementWater", out var elementWater) ? elementWater.GetInt32() : 0;
        ElementWind = source.TryGetProperty("ElementWind", out var elementWind) ? elementWind.GetInt32() : 0;
        ElementEarth = source.TryGetProperty("ElementEarth", out var elementEarth) ? elementEarth.GetInt32() : 0;
        Attribute54 = source.TryGetProperty("Attribute54", out var attribute54) ? attribute54.GetInt32() : 0;
        Attribute55 = source.TryGetProperty("Attribute55", out var attribute55) ? attribute55.GetInt32() : 0;
        Attribute56 = source.TryGetProperty("Attribute56", out var attribute56) ? attribute56.GetInt32() : 0;
        Attribute57 = source.TryGetProperty("Attribute57", out var attribute57) ? attribute57.GetInt32() : 0;
        WeaponFlags0 = source.TryGetProperty("WeaponFlags0", out var weaponFlags0) ? weaponFlags0.GetInt32() : 0;
        WeaponFlags1 = source.TryGetProperty("WeaponFlags1", out var weaponFlags1) ? weaponFlags1.GetInt32() : 0;
        WeaponFlags2 = source.TryGetProperty("WeaponFlags2", out var weaponFlags2) ? weaponFlags2.GetInt32() : 0;
        WeaponFlags3 = source.TryGetProperty("WeaponFlags3", out var weaponFlags3) ? weaponFlags3.GetInt32() : 0;
        Weight = source.TryGetProperty("Weight", out var weight) ? weight.GetInt32() : 0;
        AilmentMask = source.TryGetProperty("AilmentMask", out var ailmentMask) ? ailmentMask.GetInt32() : 0;
        EtherDefence = source.TryGetProperty("EtherDefence", out var etherDefence) ? etherDefence.GetInt32() : 0;
        WeightCapacity = source.TryGetProperty("WeightCapacity", out var weightCapacity) ? weightCapacity.GetInt32() : 0;
        // Assigned through the property, so StatusValue.Set receives the current InEncounter.
        Status7e = source.TryGetProperty("Status7e", out var status7e) ? status7e.GetInt32() : 0;
        FrameAttribute9c = source.TryGetProperty("FrameAttribute9c", out var frameAttribute9c) ? frameAttribute9c.GetInt32() : 0;
        FrameAttribute9d = source.TryGetProperty("FrameAttribute9d", out var frameAttribute9d) ? frameAttribute9d.GetInt32() : 0;
        FrameAttribute9e = source.TryGetProperty("FrameAttribute9e", out var frameAttribute9e) ? frameAttribute9e.GetInt32() : 0;
        FrameAttribute9f = source.TryGetProperty("FrameAttribute9f", out var frameAttribute9f) ? frameAttribute9f.GetInt32() : 0;
        WeaponStatusMask0 = source.TryGetProperty("WeaponStatusMask0", out var weaponStatusMask0) ? weaponStatusMask0.GetInt32() : 0;
        WeaponAccuracy0 = source.TryGetProperty("WeaponAccuracy0", out var weaponAccuracy0) ? weaponAccuracy0.GetInt32() : 0;
        WeaponStatusChance0 = source.TryGetProperty("WeaponStatusChance0", out var weaponStatusChance0) ? weaponStatusChance0.GetInt32() : 0;
        WeaponStatusMask1 = source.TryGetProperty("WeaponStatusMask1", out var weaponStatusMask1) ? weaponStatusMask1.GetInt32() : 0;
        WeaponAccuracy1 = source.TryGetProperty("WeaponAccuracy1", out var weaponAccuracy1) ? weaponAccuracy1.GetInt32() : 0;
        WeaponStatusChance1 = source.TryGetProperty("WeaponStatusChance1", out var weaponStatusChance1) ? weaponStatusChance1.GetInt32() : 0;
        WeaponStatusMask2 = source.TryGetProperty("WeaponStatusMask2", out var weaponStatusMask2) ? weaponStatusMask2.GetInt32() : 0;
        WeaponAccuracy2 = source.TryGetProperty("WeaponAccuracy2", out var weaponAccuracy2) ? weaponAccuracy2.GetInt32() : 0;
        WeaponStatusChance2 = source.TryGetProperty("WeaponStatusChance2", out var weaponStatusChance2) ? weaponStatusChance2.GetInt32() : 0;
        // Goes through the setter, so a saved -1 or an absent property restores the unresolved
        // state and the value is looked up again on first read.
        SecondGunId = source.TryGetProperty("SecondGunId", out var secondGunId) ? secondGunId.GetInt32() : -1;
        Attribute74 = source.TryGetProperty("Attribute74", out var attribute74) ? attribute74.GetInt32() : -1;
        // An absent array keeps the current contents rather than zeroing them; a present one must
        // have exactly three entries.
        if (source.TryGetProperty("Accessories", out var accessories))
        {
            if (accessories.GetArrayLength() != 3)
                throw new ArgumentException("Invalid saved Gear accessory count.");
            for (var i = 0; i < 3; i++)
                Accessories[i] = accessories[i].GetInt32();
        }
        // Same rule as the accessories, with sixteen entries required.
        if (source.TryGetProperty("StatusDurations", out var durations))
        {
            if (durations.GetArrayLength() != 16)
                throw new ArgumentException(
                    "Invalid saved Gear status_duration count.");
            for (var i = 0; i < 16; i++)
                StatusDurations[i] = durations[i].GetInt32();
        }
        // Resources are read as 64-bit numbers, and each must be present.
        Hp = source.GetProperty("Hp").GetInt64();
        MaxHp = source.GetProperty("MaxHp").GetInt64();
        Fuel = source.GetProperty("Fuel").GetInt64();
        MaxFuel = source.GetProperty("MaxFuel").GetInt64();
        // Status7c is required, unlike the other five status values, which default to 0 when
        // absent.
        Status7c = source.GetProperty("Status7c").GetInt32();
        Agility = source.GetProperty("Agility").GetInt32();
        EngineOutput = source.TryGetProperty("EngineOutput", out var engineOutput) ? engineOutput.GetInt32() : 0;
        PowerScale = source.TryGetProperty("PowerScale", out var powerScale) ? powerScale.GetInt32() : 0;
        Armour = source.TryGetProperty("Armour", out var armour) ? armour.GetInt32() : 0;
        PowerTrait0 = source.TryGetProperty("PowerTrait0", out var powerTrait0) ? powerTrait0.GetInt32() : 0;
        PowerTrait1 = source.TryGetProperty("PowerTrait1", out var powerTrait1) ? powerTrait1.GetInt32() : 0;
        PowerTrait2 = source.TryGetProperty("PowerTrait2", out var powerTrait2) ? powerTrait2.GetInt32() : 0;
        Status80 = source.TryGetProperty("Status80", out var status80) ? status80.GetInt32() : 0;
        Status82 = source.TryGetProperty("Status82", out var status82) ? status82.GetInt32() : 0;
        Status84 = source.TryGetProperty("Status84", out var status84) ? status84.GetInt32() : 0;
        Status86 = source.TryGetProperty("Status86", out var status86) ? status86.GetInt32() : 0;
        // Checked only after every field is assigned, so a save with a negative resource throws
        // with this Gear already overwritten. Zero is accepted, and Hp is not compared with MaxHp,
        // nor Fuel with MaxFuel.
        if (Hp < 0 || MaxHp < 0 || Fuel < 0 || MaxFuel < 0)
            throw new ArgumentException(
                "The saved Gear has invalid resources.");
    }
}
