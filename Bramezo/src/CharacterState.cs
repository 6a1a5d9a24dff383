/*
 * Holds one character's stats, equipment slots, experience, status words and embedded GearState,
 * and lays an encounter view over them. BeginEncounter and EndEncounter bracket a battle. In
 * between, the Combat* getters return the base stat plus optional folded bonuses plus a private
 * delta, truncated to a byte or ushort, and their setters change only the delta, which
 * EndEncounter zeroes. The StatusValue-backed properties pass InEncounter on every read and write,
 * and EndEncounter retires them. WriteSave and ReadSave round-trip the record as JSON outside an
 * encounter, and EscortGuest and OverwriteFrom reuse that round trip to copy records and gear.
 * BindDiscFields and LoadDiscFields apply snake_case named fields through a FlowStateSchema.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Reflection;

namespace Bramezo;

/// <summary>A character is one byte-counted source entity, with its own Gear embedded.</summary>
public sealed class CharacterState
{
    /// <summary>
    /// The array sizes set here (4 ammunition, 4 extra guns, 3 accessories, 7 proficiencies, 13
    /// timers) are the shapes ReadSave demands and the lengths CopyFields and OverwriteFrom rely on
    /// when they copy element by element into the target's existing arrays. A new record starts
    /// with every stat zero, outside an encounter, and with its own fresh GearState.
    /// </summary>
    public CharacterState(int id)
    { Id = id; Ammunition = new int[4]; ExtraGuns = new int[4]; Accessories = new int[3]; Proficiency = new int[7]; StatusTimers = new int[13]; Gear = new GearState(); }

    /// <summary>
    /// Id is not written after construction: CopyEntity skips its backing field, OverwriteFrom
    /// leaves it alone, and ReadSave accepts only 0 to 10.
    /// </summary>
    public int Id { get; }
    /// <summary>
    /// Hp and MaxHp are stored wide, but the encounter maths reads MaxHp through a ushort cast and
    /// caps at 999. ReadSave rejects negative values and Hp above MaxHp.
    /// </summary>
    public long Hp; public long MaxHp;
    /// <summary>
    /// Ep follows the same rules as Hp, but the folded encounter cap is 99 instead of 999.
    /// </summary>
    public long Ep; public long MaxEp;
    /// <summary>
    /// Outside an encounter the Combat* properties return these base stats, and inside one they
    /// start from them. WriteSave, ReadSave and OverwriteFrom deal only with these fields and never
    /// with the encounter overlays.
    /// </summary>
    public int Attack; public int Defence; public int Armour; public int Hit; public int Evade; public int SpecialAccuracy;
    public int Agility; public int Ether; public int EtherDefence;
    /// <summary>
    /// Chosen by BeginEncounter when it starts from outside an encounter. While it is set, the
    /// Combat* getters add the *Bonus fields and Bonus30/Bonus31, and EndEncounter clamps Hp and Ep
    /// back to their maxima.
    /// </summary>
    private bool _foldCombatBonuses;
    /// <summary>
    /// Encounter-only offsets written by the Combat* setters, so that combat changes never touch
    /// the base stats. Each is kept modulo 256, and EndEncounter zeroes them.
    /// </summary>
    private int _combatAttackDelta, _combatDefenceDelta, _combatAgilityDelta,
        _combatEtherDelta, _combatEtherDefenceDelta, _combatHitDelta, _combatEvadeDelta;
    /// <summary>
    /// These work like the byte deltas above but are kept modulo 65536, to match the ushort
    /// truncation in CombatMaxHp and CombatMaxEp.
    /// </summary>
    private long _combatMaxHpDelta, _combatMaxEpDelta;
    /// <summary>
    /// This is separate from Gear.WeaponId: the named field weapon_id writes this one and
    /// gear_weapon_id writes the gear's.
    /// </summary>
    public int WeaponId;
    /// <summary>
    /// The weapon trait fields are optional in saves and default to 0 when a save lacks them.
    /// </summary>
    public int WeaponTrait0, WeaponTrait2, WeaponTrait3;
    public int SecondWeaponTrait0, SecondWeaponTrait2, SecondWeaponTrait3;
    /// <summary>
    /// WeightBase and WeightExtra are required in a save, while WeightTenths is optional and
    /// defaults to 0.
    /// </summary>
    public int WeightBase, WeightExtra;
    public int WeightTenths;
    /// <summary>
    /// The seven *Bonus fields below reach the matching Combat* getter only while
    /// _foldCombatBonuses is set. Apart from that, this class only saves, loads and copies them.
    /// </summary>
    public int AttackBonus;
    public int DefenceBonus;
    public int AgilityBonus;
    public int EtherBonus;
    public int EtherDefenceBonus;
    public int HitBonus;
    public int EvadeBonus;
    /// <summary>Additive HP/EP multiples of the base stat, in twentieths, folded in while in an encounter.</summary>
    public int Bonus30, Bonus31;

    /// <summary>
    /// Outside an encounter this reads and writes Attack directly. Inside one, the getter wraps
    /// base plus optional AttackBonus plus delta to a byte. With Attack 200 and AttackBonus 80
    /// while folding, it gives (byte)280 = 24. Setting 30 makes the delta (byte)(0 + 30 - 24) = 6,
    /// and the getter then gives (byte)286 = 30, so a read returns the set value modulo 256.
    /// </summary>
    public int CombatAttack
    {
        get => InEncounter ? (byte)(Attack + (_foldCombatBonuses ? AttackBonus : 0) + _combatAttackDelta) : Attack;
        // The setter reads CombatAttack before it updates the delta, so the new delta is relative
        // to what the getter currently shows, including any folded bonus.
        set { if (InEncounter) _combatAttackDelta = (byte)(_combatAttackDelta + value - CombatAttack); else Attack = value; }
    }
    /// <summary>
    /// Same scheme as CombatAttack, using DefenceBonus and its own delta.
    /// </summary>
    public int CombatDefence
    {
        get => InEncounter ? (byte)(Defence + (_foldCombatBonuses ? DefenceBonus : 0) + _combatDefenceDelta) : Defence;
        set { if (InEncounter) _combatDefenceDelta = (byte)(_combatDefenceDelta + value - CombatDefence); else Defence = value; }
    }
    /// <summary>
    /// Same scheme as CombatAttack, using EtherBonus and its own delta.
    /// </summary>
    public int CombatEther
    {
        get => InEncounter ? (byte)(Ether + (_foldCombatBonuses ? EtherBonus : 0) + _combatEtherDelta) : Ether;
        set { if (InEncounter) _combatEtherDelta = (byte)(_combatEtherDelta + value - CombatEther); else Ether = value; }
    }
    /// <summary>
    /// Same scheme as CombatAttack, using EtherDefenceBonus and its own delta.
    /// </summary>
    public int CombatEtherDefence
    {
        get => InEncounter ? (byte)(EtherDefence + (_foldCombatBonuses ? EtherDefenceBonus : 0) + _combatEtherDefenceDelta) : EtherDefence;
        set { if (InEncounter) _combatEtherDefenceDelta = (byte)(_combatEtherDefenceDelta + value - CombatEtherDefence); else EtherDefence = value; }
    }
    /// <summary>
    /// Agility folds differently from the other stats. Base plus AgilityBonus is first wrapped to a
    /// byte and capped at 16, and only then is the delta added. With Agility 10 and AgilityBonus 9
    /// the folded part is min(16, 19) = 16, and a delta of 2 gives 18. The delta itself is not
    /// capped: setting 20 from 16 stores a delta of 4 and reads back 20.
    /// </summary>
    public int CombatAgility
    {
        get => InEncounter ? (byte)((_foldCombatBonuses ? Math.Min(16, (int)(byte)(Agility + AgilityBonus)) : Agility) + _combatAgilityDelta) : Agility;
        set { if (InEncounter) _combatAgilityDelta = (byte)(_combatAgilityDelta + value - CombatAgility); else Agility = value; }
    }
    /// <summary>
    /// While folding, Hit gains a quarter of its folded value when bit 0x100 of the status32 word
    /// is set. With Hit 30 and HitBonus 10 the folded value is 40, the boost adds 40 / 4 = 10 for
    /// 50, and then the delta is added and the sum wrapped to a byte.
    /// </summary>
    public int CombatHit
    {
        get
        {
            if (!InEncounter) return Hit;
            int essentialHit = _foldCombatBonuses ? (byte)(Hit + HitBonus) : Hit;
            // The status word is read by passing false to Current, not InEncounter as the Status32
            // property does.
            if (_foldCombatBonuses && (_status32.Current(false) & 0x100) != 0) essentialHit = (byte)(essentialHit + essentialHit / 4);
            return (byte)(essentialHit + _combatHitDelta);
        }
        set { if (!InEncounter) Hit = value; else _combatHitDelta = (byte)(_combatHitDelta + value - CombatHit); }
    }
    /// <summary>
    /// Same scheme as CombatHit, including the quarter boost from the same 0x100 status bit, but
    /// using Evade, EvadeBonus and the evade delta.
    /// </summary>
    public int CombatEvade
    {
        get
        {
            if (!InEncounter) return Evade;
            int essentialEvade = _foldCombatBonuses ? (byte)(Evade + EvadeBonus) : Evade;
            if (_foldCombatBonuses && (_status32.Current(false) & 0x100) != 0) essentialEvade = (byte)(essentialEvade + essentialEvade / 4);
            return (byte)(essentialEvade + _combatEvadeDelta);
        }
        set { if (!InEncounter) Evade = value; else _combatEvadeDelta = (byte)(_combatEvadeDelta + value - CombatEvade); }
    }
    /// <summary>
    /// While folding, MaxHp gains Bonus30 twentieths of itself, taken from the low 16 bits of MaxHp
    /// and the low byte of Bonus30. The sum is wrapped to a ushort and capped at 999 before the
    /// delta is added. MaxHp 500 with Bonus30 10 gives 500 + 500 * 10 / 20 = 750; with Bonus30 40
    /// it gives 1500, capped to 999. The setter keeps the delta modulo 65536.
    /// </summary>
    public long CombatMaxHp
    { get => InEncounter ? (ushort)((_foldCombatBonuses ? Math.Min(999L, (long)(ushort)(MaxHp + (ushort)MaxHp * (byte)Bonus30 / 20)) : MaxHp) + _combatMaxHpDelta) : MaxHp; set { if (InEncounter) _combatMaxHpDelta = (ushort)(_combatMaxHpDelta + value - CombatMaxHp); else MaxHp = value; } }
    /// <summary>
    /// Same as CombatMaxHp but uses Bonus31 and a cap of 99: MaxEp 40 with Bonus31 10 gives 40 + 40
    /// * 10 / 20 = 60.
    /// </summary>
    public long CombatMaxEp
    { get => InEncounter ? (ushort)((_foldCombatBonuses ? Math.Min(99L, (long)(ushort)(MaxEp + (ushort)MaxEp * (byte)Bonus31 / 20)) : MaxEp) + _combatMaxEpDelta) : MaxEp; set { if (InEncounter) _combatMaxEpDelta = (ushort)(_combatMaxEpDelta + value - CombatMaxEp); else MaxEp = value; } }
    /// <summary>
    /// Four ammunition slots. The fifth saved value lives in the separate Ammunition4 field, which
    /// is what the named field ammunition_4 maps to.
    /// </summary>
    public int[] Ammunition { get; }
    public int Ammunition4;
    /// <summary>
    /// Four slots, optional in saves and left at zero when missing.
    /// </summary>
    public int[] ExtraGuns { get; }
    /// <summary>
    /// PowerTrait0 to PowerTrait3 are required in saves. The gear has its own PowerTrait0 to
    /// PowerTrait2 under the gear_power_trait names.
    /// </summary>
    public int PowerTrait0, PowerTrait1, PowerTrait2, PowerTrait3;
    /// <summary>
    /// CopyEntity preserves the target's Mounted and EscortGuest forces it true. PartyLocked may be
    /// absent from a save, in which case it stays false.
    /// </summary>
    public bool Mounted, Available, PartyLocked; public int Level, EtherLevel; public int[] Accessories { get; }
    /// <summary>
    /// The named fields export the ability words as unsigned values. GearCommandFlags is optional
    /// in saves and defaults to 0.
    /// </summary>
    public int Abilities0, Abilities1, Abilities2, Abilities3; public int GearCommandFlags;
    /// <summary>
    /// Only BeginEncounter and EndEncounter change this, apart from CopyEntity, whose source and
    /// target are both already in an encounter. It picks which view the Combat* and Status*
    /// properties use, and WriteSave and OverwriteFrom refuse to run while it is true.
    /// </summary>
    public bool InEncounter { get; private set; }
    /// <summary>
    /// Each status word is a StatusValue that is told on every access whether an encounter is
    /// running. EndEncounter calls Retire on all fifteen of them, and CopyEntity copies them field
    /// by field.
    /// </summary>
    private StatusValue _status32;
    /// <summary>
    /// Reads and writes go through the StatusValue with the current encounter flag. The properties
    /// that follow repeat this pattern for their own words, and the named fields status32 to
    /// status8e bind to them.
    /// </summary>
    public int Status32
    { get => _status32.Current(InEncounter); set => _status32.Set(value, InEncounter); }
    private StatusValue _status34;
    public int Status34
    { get => _status34.Current(InEncounter); set => _status34.Set(value, InEncounter); }
    private StatusValue _status36;
    public int Status36
    { get => _status36.Current(InEncounter); set => _status36.Set(value, InEncounter); }
    private StatusValue _status38;
    public int Status38
    { get => _status38.Current(InEncounter); set => _status38.Set(value, InEncounter); }
    private StatusValue _status7c;
    public int Status7c
    { get => _status7c.Current(InEncounter); set => _status7c.Set(value, InEncounter); }
    private StatusValue _status7e;
    public int Status7e
    { get => _status7e.Current(InEncounter); set => _status7e.Set(value, InEncounter); }
    private StatusValue _status80;
    public int Status80
    { get => _status80.Current(InEncounter); set => _status80.Set(value, InEncounter); }
    private StatusValue _status82;
    public int Status82
    { get => _status82.Current(InEncounter); set => _status82.Set(value, InEncounter); }
    private StatusValue _status84;
    public int Status84
    { get => _status84.Current(InEncounter); set => _status84.Set(value, InEncounter); }
    private StatusValue _status86;
    public int Status86
    { get => _status86.Current(InEncounter); set => _status86.Set(value, InEncounter); }
    private StatusValue _status88;
    public int Status88
    { get => _status88.Current(InEncounter); set => _status88.Set(value, InEncounter); }
    private StatusValue _status8a;
    public int Status8a
    { get => _status8a.Current(InEncounter); set => _status8a.Set(value, InEncounter); }
    private StatusValue _status8c;
    public int Status8c
    { get => _status8c.Current(InEncounter); set => _status8c.Set(value, InEncounter); }
    private StatusValue _status8e;
    public int Status8e
    { get => _status8e.Current(InEncounter); set => _status8e.Set(value, InEncounter); }
    /// <summary>Command-button flags.</summary>
    private StatusValue _commands;
    public int CommandsEnabled
    { get => _commands.Current(InEncounter); set => _commands.Set(value, InEncounter); }
    /// <summary>
    /// EndEncounter clears bit 0 of EntityFlags, and BeginEncounter zeroes ApStock when it folds
    /// bonuses.
    /// </summary>
    public int EntityFlags, CommandLoadout, CommandsDefault, KillTracker, StopTicks,
        ApPerTurn, ApStock; public uint PhysicalExp, EtherExp;
    public int PhysicalExpRemaining, EtherExpRemaining;
    public int[] Proficiency { get; }
    public int LearningRate, LearningModifier;
    /// <summary>
    /// Thirteen timers, matching the size ReadSave enforces. They are separate from
    /// Gear.StatusDurations, which the named fields index from 0 to 15.
    /// </summary>
    public int[] StatusTimers { get; }
    public GearState Gear { get; private set; }
    /// <summary>
    /// Attaches another GearState instance without touching its encounter flag. Gear is reassigned
    /// only here and in the constructor, because CopyEntity and OverwriteFrom copy gear contents
    /// but keep the target's instance.
    /// </summary>
    internal void BindGear(GearState gear) => Gear = gear;
    /// <summary>
    /// Entering from outside an encounter records whether to fold bonuses. If it folds, it zeroes
    /// ApStock and raises Hp and Ep by Bonus30 and Bonus31 twentieths of their maxima, capped at
    /// 999 and 99. Calling it again during an encounter keeps the earlier folding choice and
    /// changes no stats. Hp 300 with MaxHp 500 and Bonus30 10 becomes 300 + 250 = 550, which stays
    /// above MaxHp until EndEncounter clamps it.
    /// </summary>
    internal void BeginEncounter(bool foldCombatBonuses = false)
    {
        if (!InEncounter)
        {
            _foldCombatBonuses = foldCombatBonuses;
            if (foldCombatBonuses)
            {
                ApStock = 0;
                // The sum is wrapped to a ushort before the cap, so it is taken modulo 65536
                // before min(999) applies.
                Hp = Math.Min(999L, (ushort)(Hp + (ushort)MaxHp * (byte)Bonus30 / 20));
                Ep = Math.Min(99L, (ushort)(Ep + (ushort)MaxEp * (byte)Bonus31 / 20));
            }
        }
        // Gear's flag is set on every call, even a repeated one, so both records agree that the
        // encounter is running.
        InEncounter = Gear.InEncounter = true;
    }
    /// <summary>
    /// Leaves the encounter and discards everything the encounter view added. If bonuses were
    /// folded, Hp and Ep are clamped back to the base maxima. Then all deltas and the folding flag
    /// are zeroed, bit 0 of EntityFlags is cleared, and every status word is retired. The resets
    /// run even when no encounter was active; only the clamp depends on that.
    /// </summary>
    internal void EndEncounter()
    {
        // The clamp must run before InEncounter is cleared, because its test reads the flag. It
        // uses the base MaxHp and MaxEp fields, so HP raised by BeginEncounter is cut back here:
        // 550 with MaxHp 500 becomes 500.
        if (InEncounter && _foldCombatBonuses) { Hp = Math.Min(Hp, MaxHp); Ep = Math.Min(Ep, MaxEp); }
        // Gear.EndEncounter is called whether or not this record was in an encounter.
        InEncounter = false; Gear.EndEncounter();
        _combatMaxHpDelta = _combatMaxEpDelta = 0;
        _foldCombatBonuses = false;
        _combatAttackDelta = _combatDefenceDelta = _combatAgilityDelta =
            _combatEtherDelta = _combatEtherDefenceDelta = _combatHitDelta =
            _combatEvadeDelta = 0;
        // Bit 0 of EntityFlags is cleared on every call.
        EntityFlags &= ~1;
        // Retire runs after InEncounter is false, so any later Status* property access passes
        // false.
        _status32.Retire(); _status34.Retire(); _status36.Retire(); _status38.Retire();
        _status7c.Retire(); _status7e.Retire(); _status80.Retire(); _status82.Retire();
        _status84.Retire(); _status86.Retire(); _status88.Retire(); _status8a.Retire();
        _status8c.Retire(); _status8e.Retire(); _commands.Retire();
    }
    /// <summary>Copies one complete battle entity, including its gear, over this record while both are in an encounter.</summary>
    public void CopyEntity(CharacterState source)
    {
        // Copying a record onto itself does nothing. Otherwise both records must be in an
        // encounter, or the call throws before any field changes.
        ArgumentNullException.ThrowIfNull(source);
        if (ReferenceEquals(source, this)) return;
        if (!InEncounter || !source.InEncounter)
            throw new InvalidOperationException("80078e24 copies one battle entity onto another inside an encounter.");

        // Mounted is saved and restored around the reflective copy so the target keeps its own
        // value. Every other field comes from the source, including the private deltas, the fold
        // flag, InEncounter and the status words.
        var wasMounted = Mounted;
        // The predicate matches the backing fields of the Id and Gear auto-properties by name,
        // which keeps the target's identity and gear instance. Renaming either property changes
        // those names and lets the copy overwrite them.
        CopyFields(source, this, typeof(CharacterState), static f =>
            f.Name == "<Id>k__BackingField" || f.Name == "<Gear>k__BackingField");
        Mounted = wasMounted;
        // When the two records share one GearState its contents already match. Otherwise every
        // GearState field is copied, with nothing skipped.
        if (!ReferenceEquals(source.Gear, Gear))
            CopyFields(source.Gear, Gear, typeof(GearState), _ => false);
    }
    /// <summary>
    /// Copies every instance field declared on type from source to target, skipping those for which
    /// kept returns true. Arrays are copied element by element into the target's existing array, so
    /// the records never share one, and a null array or a length mismatch throws. Value-type fields
    /// are set whole. Any other reference field throws, so adding a reference-typed field to
    /// CharacterState or GearState makes CopyEntity throw unless the predicate skips it.
    /// </summary>
    internal static void CopyFields(object source, object target, Type type, Func<FieldInfo, bool> kept)
    {
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // A field for which kept returns true keeps the target's own value.
            if (kept(field)) continue;
            if (field.FieldType.IsArray)
            {
                var left = (Array?)field.GetValue(source); var right = (Array?)field.GetValue(target);
                if (left is null || right is null || left.Length != right.Length)
                    throw new InvalidOperationException($"Entity array {field.Name} differs in shape between the two records.");
                Array.Copy(left, right, left.Length);
            }
            else if (field.FieldType.IsValueType) field.SetValue(target, field.GetValue(source));
            else throw new InvalidOperationException($"Entity field {field.Name} ({field.FieldType.Name}) is a reference with no byte meaning in the 170h record.");
        }
    }

    /// <summary>Persist every character field, including growth position and both command loadouts.</summary>
    public void WriteSave(Utf8JsonWriter writer)
    {
        // Saves are refused during an encounter. As a result, the Status* reads below use the
        // non-encounter view, and no Combat* overlay or delta is ever written.
        if (InEncounter) throw new InvalidOperationException("A character save requires persistent status.");
        // These property names are the keys ReadSave looks for. Renaming one breaks loading of
        // existing saves, and keys that ReadSave treats as optional must stay optional so older
        // saves still load.
        writer.WriteStartObject();
        // Id is written first; ReadSave checks its range before it builds the record.
        writer.WriteNumber("Id", Id);
        writer.WriteNumber("Hp", Hp); writer.WriteNumber("MaxHp", MaxHp); writer.WriteNumber("Ep", Ep); writer.WriteNumber("MaxEp", MaxEp);
        writer.WriteNumber("Attack", Attack); writer.WriteNumber("Defence", Defence);
        writer.WriteNumber("Armour", Armour); writer.WriteNumber("Hit", Hit); writer.WriteNumber("Evade", Evade); writer.WriteNumber("SpecialAccuracy", SpecialAccuracy);
        writer.WriteNumber("Agility", Agility); writer.WriteNumber("Ether", Ether); writer.WriteNumber("EtherDefence", EtherDefence);
        writer.WriteNumber("WeaponId", WeaponId);
        writer.WriteNumber("PowerTrait0", PowerTrait0);
        writer.WriteNumber("PowerTrait1", PowerTrait1);
        writer.WriteNumber("PowerTrait2", PowerTrait2);
        writer.WriteNumber("PowerTrait3", PowerTrait3);
        writer.WriteNumber("WeightBase", WeightBase); writer.WriteNumber("WeightExtra", WeightExtra);
        writer.WriteNumber("AttackBonus", AttackBonus);
        writer.WriteNumber("DefenceBonus", DefenceBonus);
        writer.WriteNumber("AgilityBonus", AgilityBonus);
        writer.WriteNumber("EtherBonus", EtherBonus);
        writer.WriteNumber("EtherDefenceBonus", EtherDefenceBonus);
        writer.WriteNumber("HitBonus", HitBonus);
        writer.WriteNumber("EvadeBonus", EvadeBonus);
        writer.WriteNumber("Bonus30", Bonus30);
        writer.WriteNumber("Bonus31", Bonus31);
        writer.WriteNumber("WeaponTrait0", WeaponTrait0);
        writer.WriteNumber("WeaponTrait2", WeaponTrait2);
        writer.WriteNumber("WeaponTrait3", WeaponTrait3);
        writer.WriteNumber("SecondWeaponTrait0", SecondWeaponTrait0);
        writer.WriteNumber("SecondWeaponTrait2", SecondWeaponTrait2);
        writer.WriteNumber("SecondWeaponTrait3", SecondWeaponTrait3);
        writer.WriteNumber("WeightTenths", WeightTenths);
        // Arrays are written at their full lengths. ReadSave checks Accessories, Proficiency and
        // StatusTimers for exact sizes, and Ammunition and ExtraGuns against the constructor's
        // sizes.
        writer.WriteStartArray("Ammunition");
        foreach (var value in Ammunition) writer.WriteNumberValue(value);
        writer.WriteEndArray(); writer.WriteStartArray("ExtraGuns");
        foreach (var value in ExtraGuns) writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteNumber("Ammunition4", Ammunition4);
        writer.WriteNumber("Level", Level); writer.WriteNumber("EtherLevel", EtherLevel);
        writer.WriteNumber("Abilities0", Abilities0); writer.WriteNumber("Abilities1", Abilities1); writer.WriteNumber("Abilities2", Abilities2); writer.WriteNumber("Abilities3", Abilities3);
        writer.WriteNumber("GearCommandFlags", GearCommandFlags);
        writer.WriteNumber("PhysicalExpRemaining", PhysicalExpRemaining); writer.WriteNumber("EtherExpRemaining", EtherExpRemaining);
        writer.WriteNumber("EntityFlags", EntityFlags); writer.WriteNumber("CommandLoadout", CommandLoadout);
        writer.WriteNumber("CommandsDefault", CommandsDefault); writer.WriteNumber("KillTracker", KillTracker);
        writer.WriteNumber("StopTicks", StopTicks);
        writer.WriteNumber("ApPerTurn", ApPerTurn);
        writer.WriteNumber("ApStock", ApStock);
        writer.WriteNumber("LearningRate", LearningRate);
        writer.WriteNumber("LearningModifier", LearningModifier);
        // The experience totals are written as unsigned numbers, matching GetUInt32 in ReadSave.
        writer.WriteNumber("PhysicalExp", PhysicalExp); writer.WriteNumber("EtherExp", EtherExp);
        // The Status* reads pass InEncounter false, which the guard at the top guarantees.
        writer.WriteNumber("Status32", Status32); writer.WriteNumber("Status34", Status34); writer.WriteNumber("Status36", Status36); writer.WriteNumber("Status38", Status38);
        writer.WriteNumber("Status7c", Status7c); writer.WriteNumber("Status7e", Status7e); writer.WriteNumber("Status80", Status80); writer.WriteNumber("Status82", Status82);
        writer.WriteNumber("Status84", Status84); writer.WriteNumber("Status86", Status86); writer.WriteNumber("Status88", Status88); writer.WriteNumber("Status8a", Status8a);
        writer.WriteNumber("Status8c", Status8c); writer.WriteNumber("Status8e", Status8e); writer.WriteNumber("CommandsEnabled", CommandsEnabled);
        writer.WriteBoolean("Mounted", Mounted); writer.WriteBoolean("Available", Available); writer.WriteBoolean("PartyLocked", PartyLocked);
        writer.WriteStartArray("Accessories");
        foreach (var value in Accessories) writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteStartArray("Proficiency");
        foreach (var value in Proficiency) writer.WriteNumberValue(value);
        writer.WriteEndArray();
        writer.WriteStartArray("StatusTimers");
        foreach (var value in StatusTimers) writer.WriteNumberValue(value);
        writer.WriteEndArray();
        // GearState writes itself as a nested object after all the character fields, and ReadSave
        // requires it.
        writer.WritePropertyName("Gear"); Gear.WriteSave(writer);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Returns 0 when the property is absent. A value that is present but not an Int32 still throws
    /// from GetInt32.
    /// </summary>
    private static int Optional(JsonElement source, string name)
        => source.TryGetProperty(name, out var value) ? value.GetInt32() : 0;
    /// <summary>Bind a character import/export field without a parallel name-keyed decoder.
    /// Keys are schema-relative; the caller supplies the owner path.</summary>
    internal static void BindDiscFields<TWorld, TCommand>(CalnoDex.Flow.FlowStateSchema<TWorld, TCommand> schema, string prefix, JsonElement fields, Func<TWorld, CharacterState> resolve)
        where TWorld : class where TCommand : struct
    {
        // Only names present in fields are bound, so the schema ends up with exactly the keys the
        // caller supplied, and an unknown name throws ArgumentException before later members are
        // bound. Each case registers a getter and setter that resolve the character from the world
        // at call time. This method never reads the values in fields, only their names.
        foreach (var member in fields.EnumerateObject()) switch (member.Name)
        {
            // Int32 targets use checked casts, so an imported value outside the int range throws
            // OverflowException instead of wrapping.
            case "party_locked": schema.Boolean(prefix + member.Name, world => resolve(world).PartyLocked, (world, value) => resolve(world).PartyLocked = value); break;
            case "gear_command_flags": schema.Integer(prefix + member.Name, world => resolve(world).GearCommandFlags, (world, value) => resolve(world).GearCommandFlags = checked((int)value)); break;
            case "gear_frame_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.FrameId, (world, value) => resolve(world).Gear.FrameId = checked((int)value)); break;
            case "gear_engine_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EngineId, (world, value) => resolve(world).Gear.EngineId = checked((int)value)); break;
            case "gear_primary_weapon_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PrimaryWeaponId, (world, value) => resolve(world).Gear.PrimaryWeaponId = checked((int)value)); break;
            case "gear_secondary_weapon_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.SecondaryWeaponId, (world, value) => resolve(world).Gear.SecondaryWeaponId = checked((int)value)); break;
            case "gear_tertiary_weapon_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.TertiaryWeaponId, (world, value) => resolve(world).Gear.TertiaryWeaponId = checked((int)value)); break;
            case "gear_second_gun_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.SecondGunId, (world, value) => resolve(world).Gear.SecondGunId = checked((int)value)); break;
            case "gear_attribute74": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute74, (world, value) => resolve(world).Gear.Attribute74 = checked((int)value)); break;
            case "gear_armour_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ArmourId, (world, value) => resolve(world).Gear.ArmourId = checked((int)value)); break;
            case "gear_weapon_id": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponId, (world, value) => resolve(world).Gear.WeaponId = checked((int)value)); break;
            case "gear_engine_scale": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EngineScale, (world, value) => resolve(world).Gear.EngineScale = checked((int)value)); break;
            case "gear_engine_response": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EngineResponse, (world, value) => resolve(world).Gear.EngineResponse = checked((int)value)); break;
            case "gear_armour_bonus": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ArmourBonus, (world, value) => resolve(world).Gear.ArmourBonus = checked((int)value)); break;
            case "gear_ether_defence_bonus": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EtherDefenceBonus, (world, value) => resolve(world).Gear.EtherDefenceBonus = checked((int)value)); break;
            case "gear_accessory_weight": schema.Integer(prefix + member.Name, world => resolve(world).Gear.AccessoryWeight, (world, value) => resolve(world).Gear.AccessoryWeight = checked((int)value)); break;
            case "gear_ability_flags": schema.Integer(prefix + member.Name, world => resolve(world).Gear.AbilityFlags, (world, value) => resolve(world).Gear.AbilityFlags = checked((int)value)); break;
            case "gear_weight_penalty": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeightPenalty, (world, value) => resolve(world).Gear.WeightPenalty = checked((int)value)); break;
            case "gear_accuracy_bonus": schema.Integer(prefix + member.Name, world => resolve(world).Gear.AccuracyBonus, (world, value) => resolve(world).Gear.AccuracyBonus = checked((int)value)); break;
            case "gear_power_bonus": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PowerBonus, (world, value) => resolve(world).Gear.PowerBonus = checked((int)value)); break;
            case "gear_attribute4e": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute4e, (world, value) => resolve(world).Gear.Attribute4e = checked((int)value)); break;
            case "gear_special_options": schema.Integer(prefix + member.Name, world => resolve(world).Gear.SpecialOptions, (world, value) => resolve(world).Gear.SpecialOptions = checked((int)value)); break;
            case "gear_element_fire": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ElementFire, (world, value) => resolve(world).Gear.ElementFire = checked((int)value)); break;
            case "gear_element_water": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ElementWater, (world, value) => resolve(world).Gear.ElementWater = checked((int)value)); break;
            case "gear_element_wind": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ElementWind, (world, value) => resolve(world).Gear.ElementWind = checked((int)value)); break;
            case "gear_element_earth": schema.Integer(prefix + member.Name, world => resolve(world).Gear.ElementEarth, (world, value) => resolve(world).Gear.ElementEarth = checked((int)value)); break;
            case "gear_attribute54": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute54, (world, value) => resolve(world).Gear.Attribute54 = checked((int)value)); break;
            case "gear_attribute55": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute55, (world, value) => resolve(world).Gear.Attribute55 = checked((int)value)); break;
            case "gear_attribute56": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute56, (world, value) => resolve(world).Gear.Attribute56 = checked((int)value)); break;
            case "gear_attribute57": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Attribute57, (world, value) => resolve(world).Gear.Attribute57 = checked((int)value)); break;
            case "gear_weapon_flags0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponFlags0, (world, value) => resolve(world).Gear.WeaponFlags0 = checked((int)value)); break;
            case "gear_weapon_flags1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponFlags1, (world, value) => resolve(world).Gear.WeaponFlags1 = checked((int)value)); break;
            case "gear_weapon_flags2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponFlags2, (world, value) => resolve(world).Gear.WeaponFlags2 = checked((int)value)); break;
            case "gear_weapon_flags3": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponFlags3, (world, value) => resolve(world).Gear.WeaponFlags3 = checked((int)value)); break;
            case "gear_weight": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Weight, (world, value) => resolve(world).Gear.Weight = checked((int)value)); break;
            case "gear_ailment_mask": schema.Integer(prefix + member.Name, world => resolve(world).Gear.AilmentMask, (world, value) => resolve(world).Gear.AilmentMask = checked((int)value)); break;
            case "gear_ether_defence": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EtherDefence, (world, value) => resolve(world).Gear.EtherDefence = checked((int)value)); break;
            case "gear_weight_capacity": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeightCapacity, (world, value) => resolve(world).Gear.WeightCapacity = checked((int)value)); break;
            case "gear_status7e": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status7e, (world, value) => resolve(world).Gear.Status7e = checked((int)value)); break;
            case "gear_frame_attribute9c": schema.Integer(prefix + member.Name, world => resolve(world).Gear.FrameAttribute9c, (world, value) => resolve(world).Gear.FrameAttribute9c = checked((int)value)); break;
            case "gear_frame_attribute9d": schema.Integer(prefix + member.Name, world => resolve(world).Gear.FrameAttribute9d, (world, value) => resolve(world).Gear.FrameAttribute9d = checked((int)value)); break;
            case "gear_frame_attribute9e": schema.Integer(prefix + member.Name, world => resolve(world).Gear.FrameAttribute9e, (world, value) => resolve(world).Gear.FrameAttribute9e = checked((int)value)); break;
            case "gear_frame_attribute9f": schema.Integer(prefix + member.Name, world => resolve(world).Gear.FrameAttribute9f, (world, value) => resolve(world).Gear.FrameAttribute9f = checked((int)value)); break;
            case "gear_weapon_status_mask0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusMask0, (world, value) => resolve(world).Gear.WeaponStatusMask0 = checked((int)value)); break;
            case "gear_weapon_accuracy0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponAccuracy0, (world, value) => resolve(world).Gear.WeaponAccuracy0 = checked((int)value)); break;
            case "gear_weapon_status_chance0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusChance0, (world, value) => resolve(world).Gear.WeaponStatusChance0 = checked((int)value)); break;
            case "gear_weapon_status_mask1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusMask1, (world, value) => resolve(world).Gear.WeaponStatusMask1 = checked((int)value)); break;
            case "gear_weapon_accuracy1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponAccuracy1, (world, value) => resolve(world).Gear.WeaponAccuracy1 = checked((int)value)); break;
            case "gear_weapon_status_chance1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusChance1, (world, value) => resolve(world).Gear.WeaponStatusChance1 = checked((int)value)); break;
            case "gear_weapon_status_mask2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusMask2, (world, value) => resolve(world).Gear.WeaponStatusMask2 = checked((int)value)); break;
            case "gear_weapon_accuracy2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponAccuracy2, (world, value) => resolve(world).Gear.WeaponAccuracy2 = checked((int)value)); break;
            case "gear_weapon_status_chance2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.WeaponStatusChance2, (world, value) => resolve(world).Gear.WeaponStatusChance2 = checked((int)value)); break;
            // These indices address Gear's own Accessories and StatusDurations arrays rather than
            // the character's.
            case "gear_accessory_0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Accessories[0], (world, value) => resolve(world).Gear.Accessories[0] = checked((int)value)); break;
            case "gear_accessory_1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Accessories[1], (world, value) => resolve(world).Gear.Accessories[1] = checked((int)value)); break;
            case "gear_accessory_2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Accessories[2], (world, value) => resolve(world).Gear.Accessories[2] = checked((int)value)); break;
            case "gear_status_duration_0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[0], (world, value) => resolve(world).Gear.StatusDurations[0] = checked((int)value)); break;
            case "gear_status_duration_1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[1], (world, value) => resolve(world).Gear.StatusDurations[1] = checked((int)value)); break;
            case "gear_status_duration_2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[2], (world, value) => resolve(world).Gear.StatusDurations[2] = checked((int)value)); break;
            case "gear_status_duration_3": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[3], (world, value) => resolve(world).Gear.StatusDurations[3] = checked((int)value)); break;
            case "gear_status_duration_4": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[4], (world, value) => resolve(world).Gear.StatusDurations[4] = checked((int)value)); break;
            case "gear_status_duration_5": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[5], (world, value) => resolve(world).Gear.StatusDurations[5] = checked((int)value)); break;
            case "gear_status_duration_6": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[6], (world, value) => resolve(world).Gear.StatusDurations[6] = checked((int)value)); break;
            case "gear_status_duration_7": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[7], (world, value) => resolve(world).Gear.StatusDurations[7] = checked((int)value)); break;
            case "gear_status_duration_8": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[8], (world, value) => resolve(world).Gear.StatusDurations[8] = checked((int)value)); break;
            case "gear_status_duration_9": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[9], (world, value) => resolve(world).Gear.StatusDurations[9] = checked((int)value)); break;
            case "gear_status_duration_10": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[10], (world, value) => resolve(world).Gear.StatusDurations[10] = checked((int)value)); break;
            case "gear_status_duration_11": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[11], (world, value) => resolve(world).Gear.StatusDurations[11] = checked((int)value)); break;
            case "gear_status_duration_12": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[12], (world, value) => resolve(world).Gear.StatusDurations[12] = checked((int)value)); break;
            case "gear_status_duration_13": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[13], (world, value) => resolve(world).Gear.StatusDurations[13] = checked((int)value)); break;
            case "gear_status_duration_14": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[14], (world, value) => resolve(world).Gear.StatusDurations[14] = checked((int)value)); break;
            case "gear_status_duration_15": schema.Integer(prefix + member.Name, world => resolve(world).Gear.StatusDurations[15], (world, value) => resolve(world).Gear.StatusDurations[15] = checked((int)value)); break;
            // Gear HP and fuel take the value without a cast, as do the character's hp, ep and
            // their maxima below.
            case "gear_hp": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Hp, (world, value) => resolve(world).Gear.Hp = value); break;
            case "gear_max_hp": schema.Integer(prefix + member.Name, world => resolve(world).Gear.MaxHp, (world, value) => resolve(world).Gear.MaxHp = value); break;
            case "gear_fuel": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Fuel, (world, value) => resolve(world).Gear.Fuel = value); break;
            case "gear_max_fuel": schema.Integer(prefix + member.Name, world => resolve(world).Gear.MaxFuel, (world, value) => resolve(world).Gear.MaxFuel = value); break;
            case "gear_status7c": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status7c, (world, value) => resolve(world).Gear.Status7c = checked((int)value)); break;
            case "gear_agility": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Agility, (world, value) => resolve(world).Gear.Agility = checked((int)value)); break;
            case "gear_engine_output": schema.Integer(prefix + member.Name, world => resolve(world).Gear.EngineOutput, (world, value) => resolve(world).Gear.EngineOutput = checked((int)value)); break;
            case "gear_power_scale": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PowerScale, (world, value) => resolve(world).Gear.PowerScale = checked((int)value)); break;
            case "gear_armour": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Armour, (world, value) => resolve(world).Gear.Armour = checked((int)value)); break;
            case "gear_power_trait0": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PowerTrait0, (world, value) => resolve(world).Gear.PowerTrait0 = checked((int)value)); break;
            case "gear_power_trait1": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PowerTrait1, (world, value) => resolve(world).Gear.PowerTrait1 = checked((int)value)); break;
            case "gear_power_trait2": schema.Integer(prefix + member.Name, world => resolve(world).Gear.PowerTrait2, (world, value) => resolve(world).Gear.PowerTrait2 = checked((int)value)); break;
            case "gear_status80": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status80, (world, value) => resolve(world).Gear.Status80 = checked((int)value)); break;
            case "gear_status82": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status82, (world, value) => resolve(world).Gear.Status82 = checked((int)value)); break;
            case "gear_status84": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status84, (world, value) => resolve(world).Gear.Status84 = checked((int)value)); break;
            case "gear_status86": schema.Integer(prefix + member.Name, world => resolve(world).Gear.Status86, (world, value) => resolve(world).Gear.Status86 = checked((int)value)); break;
            case "hp": schema.Integer(prefix + member.Name, world => resolve(world).Hp, (world, value) => resolve(world).Hp = value); break;
            case "max_hp": schema.Integer(prefix + member.Name, world => resolve(world).MaxHp, (world, value) => resolve(world).MaxHp = value); break;
            case "ep": schema.Integer(prefix + member.Name, world => resolve(world).Ep, (world, value) => resolve(world).Ep = value); break;
            case "max_ep": schema.Integer(prefix + member.Name, world => resolve(world).MaxEp, (world, value) => resolve(world).MaxEp = value); break;
            case "weight_base": schema.Integer(prefix + member.Name, world => resolve(world).WeightBase, (world, value) => resolve(world).WeightBase = checked((int)value)); break;
            case "attack_bonus": schema.Integer(prefix + member.Name, world => resolve(world).AttackBonus, (world, value) => resolve(world).AttackBonus = checked((int)value)); break;
            case "defence_bonus": schema.Integer(prefix + member.Name, world => resolve(world).DefenceBonus, (world, value) => resolve(world).DefenceBonus = checked((int)value)); break;
            case "agility_bonus": schema.Integer(prefix + member.Name, world => resolve(world).AgilityBonus, (world, value) => resolve(world).AgilityBonus = checked((int)value)); break;
            case "ether_bonus": schema.Integer(prefix + member.Name, world => resolve(world).EtherBonus, (world, value) => resolve(world).EtherBonus = checked((int)value)); break;
            case "ether_defence_bonus": schema.Integer(prefix + member.Name, world => resolve(world).EtherDefenceBonus, (world, value) => resolve(world).EtherDefenceBonus = checked((int)value)); break;
            case "hit_bonus": schema.Integer(prefix + member.Name, world => resolve(world).HitBonus, (world, value) => resolve(world).HitBonus = checked((int)value)); break;
            case "evade_bonus": schema.Integer(prefix + member.Name, world => resolve(world).EvadeBonus, (world, value) => resolve(world).EvadeBonus = checked((int)value)); break;
            case "bonus30": schema.Integer(prefix + member.Name, world => resolve(world).Bonus30, (world, value) => resolve(world).Bonus30 = checked((int)value)); break;
            case "bonus31": schema.Integer(prefix + member.Name, world => resolve(world).Bonus31, (world, value) => resolve(world).Bonus31 = checked((int)value)); break;
            case "weapon_trait0": schema.Integer(prefix + member.Name, world => resolve(world).WeaponTrait0, (world, value) => resolve(world).WeaponTrait0 = checked((int)value)); break;
            case "weapon_trait2": schema.Integer(prefix + member.Name, world => resolve(world).WeaponTrait2, (world, value) => resolve(world).WeaponTrait2 = checked((int)value)); break;
            case "weapon_trait3": schema.Integer(prefix + member.Name, world => resolve(world).WeaponTrait3, (world, value) => resolve(world).WeaponTrait3 = checked((int)value)); break;
            case "second_weapon_trait0": schema.Integer(prefix + member.Name, world => resolve(world).SecondWeaponTrait0, (world, value) => resolve(world).SecondWeaponTrait0 = checked((int)value)); break;
            case "second_weapon_trait2": schema.Integer(prefix + member.Name, world => resolve(world).SecondWeaponTrait2, (world, value) => resolve(world).SecondWeaponTrait2 = checked((int)value)); break;
            case "second_weapon_trait3": schema.Integer(prefix + member.Name, world => resolve(world).SecondWeaponTrait3, (world, value) => resolve(world).SecondWeaponTrait3 = checked((int)value)); break;
            case "weight_tenths": schema.Integer(prefix + member.Name, world => resolve(world).WeightTenths, (world, value) => resolve(world).WeightTenths = checked((int)value)); break;
            case "ammunition_0": schema.Integer(prefix + member.Name, world => resolve(world).Ammunition[0], (world, value) => resolve(world).Ammunition[0] = checked((int)value)); break;
            case "ammunition_1": schema.Integer(prefix + member.Name, world => resolve(world).Ammunition[1], (world, value) => resolve(world).Ammunition[1] = checked((int)value)); break;
            case "ammunition_2": schema.Integer(prefix + member.Name, world => resolve(world).Ammunition[2], (world, value) => resolve(world).Ammunition[2] = checked((int)value)); break;
            case "ammunition_3": schema.Integer(prefix + member.Name, world => resolve(world).Ammunition[3], (world, value) => resolve(world).Ammunition[3] = checked((int)value)); break;
            // ammunition_4 maps to the separate Ammunition4 field, not to a fifth array slot; the
            // array holds indices 0 to 3 only.
            case "ammunition_4": schema.Integer(prefix + member.Name, world => resolve(world).Ammunition4, (world, value) => resolve(world).Ammunition4 = checked((int)value)); break;
            case "extra_gun_0": schema.Integer(prefix + member.Name, world => resolve(world).ExtraGuns[0], (world, value) => resolve(world).ExtraGuns[0] = checked((int)value)); break;
            case "extra_gun_1": schema.Integer(prefix + member.Name, world => resolve(world).ExtraGuns[1], (world, value) => resolve(world).ExtraGuns[1] = checked((int)value)); break;
            case "extra_gun_2": schema.Integer(prefix + member.Name, world => resolve(world).ExtraGuns[2], (world, value) => resolve(world).ExtraGuns[2] = checked((int)value)); break;
            case "extra_gun_3": schema.Integer(prefix + member.Name, world => resolve(world).ExtraGuns[3], (world, value) => resolve(world).ExtraGuns[3] = checked((int)value)); break;
            case "weight_extra": schema.Integer(prefix + member.Name, world => resolve(world).WeightExtra, (world, value) => resolve(world).WeightExtra = checked((int)value)); break;
            case "attack": schema.Integer(prefix + member.Name, world => resolve(world).Attack, (world, value) => resolve(world).Attack = checked((int)value)); break;
            case "defence": schema.Integer(prefix + member.Name, world => resolve(world).Defence, (world, value) => resolve(world).Defence = checked((int)value)); break;
            case "armour": schema.Integer(prefix + member.Name, world => resolve(world).Armour, (world, value) => resolve(world).Armour = checked((int)value)); break;
            case "hit": schema.Integer(prefix + member.Name, world => resolve(world).Hit, (world, value) => resolve(world).Hit = checked((int)value)); break;
            case "evade": schema.Integer(prefix + member.Name, world => resolve(world).Evade, (world, value) => resolve(world).Evade = checked((int)value)); break;
            case "special_accuracy": schema.Integer(prefix + member.Name, world => resolve(world).SpecialAccuracy, (world, value) => resolve(world).SpecialAccuracy = checked((int)value)); break;
            case "agility": schema.Integer(prefix + member.Name, world => resolve(world).Agility, (world, value) => resolve(world).Agility = checked((int)value)); break;
            case "ether": schema.Integer(prefix + member.Name, world => resolve(world).Ether, (world, value) => resolve(world).Ether = checked((int)value)); break;
            case "ether_defence": schema.Integer(prefix + member.Name, world => resolve(world).EtherDefence, (world, value) => resolve(world).EtherDefence = checked((int)value)); break;
            case "weapon_id": schema.Integer(prefix + member.Name, world => resolve(world).WeaponId, (world, value) => resolve(world).WeaponId = checked((int)value)); break;
            case "power_trait0": schema.Integer(prefix + member.Name, world => resolve(world).PowerTrait0, (world, value) => resolve(world).PowerTrait0 = checked((int)value)); break;
            case "power_trait1": schema.Integer(prefix + member.Name, world => resolve(world).PowerTrait1, (world, value) => resolve(world).PowerTrait1 = checked((int)value)); break;
            case "power_trait2": schema.Integer(prefix + member.Name, world => resolve(world).PowerTrait2, (world, value) => resolve(world).PowerTrait2 = checked((int)value)); break;
            case "power_trait3": schema.Integer(prefix + member.Name, world => resolve(world).PowerTrait3, (world, value) => resolve(world).PowerTrait3 = checked((int)value)); break;
            case "level": schema.Integer(prefix + member.Name, world => resolve(world).Level, (world, value) => resolve(world).Level = checked((int)value)); break;
            case "ether_level": schema.Integer(prefix + member.Name, world => resolve(world).EtherLevel, (world, value) => resolve(world).EtherLevel = checked((int)value)); break;
            // The experience totals use a checked uint cast, so a negative value throws.
            case "physical_exp": schema.Integer(prefix + member.Name, world => resolve(world).PhysicalExp, (world, value) => resolve(world).PhysicalExp = checked((uint)value)); break;
            case "ether_exp": schema.Integer(prefix + member.Name, world => resolve(world).EtherExp, (world, value) => resolve(world).EtherExp = checked((uint)value)); break;
            case "physical_exp_remaining": schema.Integer(prefix + member.Name, world => resolve(world).PhysicalExpRemaining, (world, value) => resolve(world).PhysicalExpRemaining = checked((int)value)); break;
            case "ether_exp_remaining": schema.Integer(prefix + member.Name, world => resolve(world).EtherExpRemaining, (world, value) => resolve(world).EtherExpRemaining = checked((int)value)); break;
            case "ap_per_turn": schema.Integer(prefix + member.Name, world => resolve(world).ApPerTurn, (world, value) => resolve(world).ApPerTurn = checked((int)value)); break;
            case "learning_rate": schema.Integer(prefix + member.Name, world => resolve(world).LearningRate, (world, value) => resolve(world).LearningRate = checked((int)value)); break;
            case "learning_modifier": schema.Integer(prefix + member.Name, world => resolve(world).LearningModifier, (world, value) => resolve(world).LearningModifier = checked((int)value)); break;
            case "command_loadout": schema.Integer(prefix + member.Name, world => resolve(world).CommandLoadout, (world, value) => resolve(world).CommandLoadout = checked((int)value)); break;
            case "kill_tracker": schema.Integer(prefix + member.Name, world => resolve(world).KillTracker, (world, value) => resolve(world).KillTracker = checked((int)value)); break;
            // Flag words are exported as uint, so a set bit 31 reads as a large positive number.
            // The setter casts back unchecked and keeps the low 32 bits, so such a value imports
            // to the same negative int.
            case "commands_enabled": schema.Integer(prefix + member.Name, world => (uint)resolve(world).CommandsEnabled, (world, value) => resolve(world).CommandsEnabled = (int)value); break;
            case "abilities_0": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Abilities0, (world, value) => resolve(world).Abilities0 = (int)value); break;
            case "abilities_1": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Abilities1, (world, value) => resolve(world).Abilities1 = (int)value); break;
            case "abilities_2": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Abilities2, (world, value) => resolve(world).Abilities2 = (int)value); break;
            case "abilities_3": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Abilities3, (world, value) => resolve(world).Abilities3 = (int)value); break;
            // Status words go through the Status* properties. An import during an encounter
            // therefore writes through the StatusValue with the encounter flag set.
            case "status32": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status32, (world, value) => resolve(world).Status32 = (int)value); break;
            case "status34": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status34, (world, value) => resolve(world).Status34 = (int)value); break;
            case "status36": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status36, (world, value) => resolve(world).Status36 = (int)value); break;
            case "status38": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status38, (world, value) => resolve(world).Status38 = (int)value); break;
            case "status7c": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status7c, (world, value) => resolve(world).Status7c = (int)value); break;
            case "status7e": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status7e, (world, value) => resolve(world).Status7e = (int)value); break;
            case "status80": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status80, (world, value) => resolve(world).Status80 = (int)value); break;
            case "status82": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status82, (world, value) => resolve(world).Status82 = (int)value); break;
            case "status84": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status84, (world, value) => resolve(world).Status84 = (int)value); break;
            case "status86": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status86, (world, value) => resolve(world).Status86 = (int)value); break;
            case "status88": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status88, (world, value) => resolve(world).Status88 = (int)value); break;
            case "status8a": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status8a, (world, value) => resolve(world).Status8a = (int)value); break;
            case "status8c": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status8c, (world, value) => resolve(world).Status8c = (int)value); break;
            case "status8e": schema.Integer(prefix + member.Name, world => (uint)resolve(world).Status8e, (world, value) => resolve(world).Status8e = (int)value); break;
            case "accessory_0": schema.Integer(prefix + member.Name, world => resolve(world).Accessories[0], (world, value) => resolve(world).Accessories[0] = checked((int)value)); break;
            case "accessory_1": schema.Integer(prefix + member.Name, world => resolve(world).Accessories[1], (world, value) => resolve(world).Accessories[1] = checked((int)value)); break;
            case "accessory_2": schema.Integer(prefix + member.Name, world => resolve(world).Accessories[2], (world, value) => resolve(world).Accessories[2] = checked((int)value)); break;
            case "proficiency_0": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[0], (world, value) => resolve(world).Proficiency[0] = checked((int)value)); break;
            case "proficiency_1": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[1], (world, value) => resolve(world).Proficiency[1] = checked((int)value)); break;
            case "proficiency_2": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[2], (world, value) => resolve(world).Proficiency[2] = checked((int)value)); break;
            case "proficiency_3": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[3], (world, value) => resolve(world).Proficiency[3] = checked((int)value)); break;
            case "proficiency_4": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[4], (world, value) => resolve(world).Proficiency[4] = checked((int)value)); break;
            case "proficiency_5": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[5], (world, value) => resolve(world).Proficiency[5] = checked((int)value)); break;
            case "proficiency_6": schema.Integer(prefix + member.Name, world => resolve(world).Proficiency[6], (world, value) => resolve(world).Proficiency[6] = checked((int)value)); break;
            // Any name not listed is rejected rather than ignored, including a misspelling or a
            // new field.
            default: throw new ArgumentException("Unbound imported character field: " + member.Name);
        }
    }

    /// <summary>Read the JSON form written by WriteSave, accepting older saves that
    /// lack the optional fields.</summary>
    public static CharacterState ReadSave(JsonElement source)
    {
        // Id is required. The unsigned comparison also rejects negative values, since -1 becomes
        // 4294967295, so only 0 to 10 pass.
        var identity = source.GetProperty("Id").GetInt32();
        if ((uint)identity >= 11u) throw new ArgumentException("The saved character has an invalid source identity.");
        // The object initializer sets the Status* properties while the new record is outside an
        // encounter, so they take the non-encounter path. Properties read with GetProperty are
        // required and throw KeyNotFoundException when absent. The *Bonus fields, weapon traits,
        // Bonus30/31 and WeightTenths go through Optional and default to 0.
        var character = new CharacterState(identity)
        {
            Hp = source.GetProperty("Hp").GetInt64(), MaxHp = source.GetProperty("MaxHp").GetInt64(),
            Ep = source.GetProperty("Ep").GetInt64(), MaxEp = source.GetProperty("MaxEp").GetInt64(),
            Attack = source.GetProperty("Attack").GetInt32(), Defence = source.GetProperty("Defence").GetInt32(),
            Armour = source.GetProperty("Armour").GetInt32(), Hit = source.GetProperty("Hit").GetInt32(),
            Evade = source.GetProperty("Evade").GetInt32(), SpecialAccuracy = source.GetProperty("SpecialAccuracy").GetInt32(),
            Agility = source.GetProperty("Agility").GetInt32(), Ether = source.GetProperty("Ether").GetInt32(), EtherDefence = source.GetProperty("EtherDefence").GetInt32(),
            WeaponId = source.GetProperty("WeaponId").GetInt32(),
            PowerTrait0 = source.GetProperty("PowerTrait0").GetInt32(),
            PowerTrait1 = source.GetProperty("PowerTrait1").GetInt32(),
            PowerTrait2 = source.GetProperty("PowerTrait2").GetInt32(),
            PowerTrait3 = source.GetProperty("PowerTrait3").GetInt32(),
            WeightBase = source.GetProperty("WeightBase").GetInt32(), WeightExtra = source.GetProperty("WeightExtra").GetInt32(),
            AttackBonus = Optional(source, "AttackBonus"),
            DefenceBonus = Optional(source, "DefenceBonus"),
            AgilityBonus = Optional(source, "AgilityBonus"),
            EtherBonus = Optional(source, "EtherBonus"),
            EtherDefenceBonus = Optional(source, "EtherDefenceBonus"),
            HitBonus = Optional(source, "HitBonus"),
            EvadeBonus = Optional(source, "EvadeBonus"),
            Bonus30 = Optional(source, "Bonus30"),
            Bonus31 = Optional(source, "Bonus31"),
            WeaponTrait0 = Optional(source, "WeaponTrait0"),
            WeaponTrait2 = Optional(source, "WeaponTrait2"),
            WeaponTrait3 = Optional(source, "WeaponTrait3"),
            SecondWeaponTrait0 = Optional(source, "SecondWeaponTrait0"),
            SecondWeaponTrait2 = Optional(source, "SecondWeaponTrait2"),
            SecondWeaponTrait3 = Optional(source, "SecondWeaponTrait3"),
            WeightTenths = Optional(source, "WeightTenths"),
            Level = source.GetProperty("Level").GetInt32(), EtherLevel = source.GetProperty("EtherLevel").GetInt32(),
            Abilities0 = source.GetProperty("Abilities0").GetInt32(), Abilities1 = source.GetProperty("Abilities1").GetInt32(), Abilities2 = source.GetProperty("Abilities2").GetInt32(), Abilities3 = source.GetProperty("Abilities3").GetInt32(),
            GearCommandFlags = source.TryGetProperty("GearCommandFlags", out var gearCommands) ? gearCommands.GetInt32() : 0,
            PhysicalExpRemaining = source.GetProperty("PhysicalExpRemaining").GetInt32(),
            EtherExpRemaining = source.GetProperty("EtherExpRemaining").GetInt32(),
            EntityFlags = source.GetProperty("EntityFlags").GetInt32(),
            CommandLoadout = source.GetProperty("CommandLoadout").GetInt32(), CommandsDefault = source.GetProperty("CommandsDefault").GetInt32(), KillTracker = source.GetProperty("KillTracker").GetInt32(), StopTicks = source.GetProperty("StopTicks").GetInt32(),
                ApPerTurn = source.GetProperty("ApPerTurn").GetInt32(),
                ApStock = source.GetProperty("ApStock").GetInt32(),
                LearningRate = source.GetProperty("LearningRate").GetInt32(), LearningModifier = source.GetProperty("LearningModifier").GetInt32(), PhysicalExp = source.GetProperty("PhysicalExp").GetUInt32(), EtherExp = source.GetProperty("EtherExp").GetUInt32(),
            Status32 = source.GetProperty("Status32").GetInt32(), Status34 = source.GetProperty("Status34").GetInt32(), Status36 = source.GetProperty("Status36").GetInt32(), Status38 = source.GetProperty("Status38").GetInt32(),
            Status7c = source.GetProperty("Status7c").GetInt32(), Status7e = source.GetProperty("Status7e").GetInt32(), Status80 = source.GetProperty("Status80").GetInt32(), Status82 = source.GetProperty("Status82").GetInt32(),
            Status84 = source.GetProperty("Status84").GetInt32(), Status86 = source.GetProperty("Status86").GetInt32(), Status88 = source.GetProperty("Status88").GetInt32(), Status8a = source.GetProperty("Status8a").GetInt32(),
            Status8c = source.GetProperty("Status8c").GetInt32(), Status8e = source.GetProperty("Status8e").GetInt32(), CommandsEnabled = source.GetProperty("CommandsEnabled").GetInt32(),
            Mounted = source.GetProperty("Mounted").GetBoolean(), Available = source.GetProperty("Available").GetBoolean() };
        // PartyLocked and Ammunition4 are optional and stay false and 0 when absent.
        if (source.TryGetProperty("PartyLocked", out var locked)) character.PartyLocked = locked.GetBoolean();
        if (source.TryGetProperty("Ammunition4", out var overflow)) character.Ammunition4 = overflow.GetInt32();
        // These checks run only after all the scalars are read. They reject negative values and
        // any current value above its maximum, so a save with Hp 550 and MaxHp 500 fails.
        if (character.Hp < 0 || character.MaxHp < 0 || character.Hp > character.MaxHp || character.Ep < 0 || character.MaxEp < 0 || character.Ep > character.MaxEp)
            throw new ArgumentException("The saved character has invalid HP or EP.");
        // Accessories, Proficiency and StatusTimers are required with exact lengths of 3, 7 and
        // 13, and are copied into the arrays the constructor created.
        var accessories = source.GetProperty("Accessories");
        if (accessories.GetArrayLength() != 3) throw new ArgumentException("The saved Accessories bank has the wrong source size.");
        for (var a = 0; a < 3; a++) character.Accessories[a] = accessories[a].GetInt32();
        var proficiency = source.GetProperty("Proficiency");
        if (proficiency.GetArrayLength() != 7) throw new ArgumentException("The saved Proficiency bank has the wrong source size.");
        for (var p = 0; p < 7; p++) character.Proficiency[p] = proficiency[p].GetInt32();
        var statusTimers = source.GetProperty("StatusTimers");
        if (statusTimers.GetArrayLength() != 13) throw new ArgumentException("The saved StatusTimers bank has the wrong source size.");
        for (var timer = 0; timer < 13; timer++) character.StatusTimers[timer] = statusTimers[timer].GetInt32();
        // Ammunition and ExtraGuns may be missing, which leaves zeros. When present, their length
        // must match the constructor's four slots.
        if (source.TryGetProperty("Ammunition", out var savedAmmunition))
        {
            if (savedAmmunition.GetArrayLength() != character.Ammunition.Length) throw new ArgumentException("The saved ammunition rows have an invalid shape.");
            for (var row = 0; row < character.Ammunition.Length; row++) character.Ammunition[row] = savedAmmunition[row].GetInt32();
        }
        if (source.TryGetProperty("ExtraGuns", out var savedGuns))
        {
            if (savedGuns.GetArrayLength() != character.ExtraGuns.Length) throw new ArgumentException("The saved extra guns have an invalid shape.");
            for (var slot = 0; slot < character.ExtraGuns.Length; slot++) character.ExtraGuns[slot] = savedGuns[slot].GetInt32();
        }
        // Gear is required and is read into the GearState the constructor created.
        character.Gear.ReadSave(source.GetProperty("Gear"));
        return character;
    }

    /// <summary>Build a mounted guest copy of a live character, replacing only its Gear fields
    /// with the supplied gear record.</summary>
    internal static CharacterState EscortGuest(CharacterState live, int gear, JsonElement gearRecord)
    {
        // The live record is copied by writing a save and reading it back, which gives the guest
        // its own arrays and GearState. WriteSave throws if the live character is in an encounter,
        // and ReadSave throws if its Id, Hp or Ep is out of range.
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed before WrittenMemory is parsed, and disposing flushes its output
        // into the buffer.
        using (var writer = new Utf8JsonWriter(buffer)) live.WriteSave(writer);
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        var guest = ReadSave(document.RootElement);
        // Every key is checked before any is applied, so a record naming a non-gear field throws
        // while the guest is still an exact copy. A gear_ name that BindDiscFields does not know
        // still throws there.
        foreach (var member in gearRecord.EnumerateObject())
            if (!member.Name.StartsWith("gear_", StringComparison.Ordinal))
                throw new ArgumentException("A guest Gear record carries only Gear fields.");
        guest.LoadDiscFields(gearRecord);
        // No named field writes Gear.Id, so it is set from gear after the load, and Mounted is
        // forced on last.
        guest.Gear.Id = gear;
        guest.Mounted = true;
        return guest;
    }
    /// <summary>Decode one character member from its named fields.</summary>
    internal static CharacterState ReadDisc(int identity, System.Text.Json.JsonElement fields)
    {
        // Fields not named keep the constructor's zeros and the fresh GearState, and the identity
        // is not range-checked here as it is in ReadSave.
        var record = new CharacterState(identity);
        record.LoadDiscFields(fields);
        return record;
    }

    /// <summary>
    /// Binding runs over all the names first and throws on an unknown one before any value is
    /// loaded, so a bad name leaves the record untouched. The second pass then hands each value to
    /// the schema, with this record as the world.
    /// </summary>
    internal void LoadDiscFields(System.Text.Json.JsonElement fields)
    {
        // The same schema binding serves import and export.
        var schema = new CalnoDex.Flow.FlowStateSchema<CharacterState, int>((Action<CharacterState, int>)null);
        // The resolver returns its argument because the world given to LoadValue is this
        // character, and the empty prefix makes the schema keys equal the field names.
        BindDiscFields(schema, "", fields, actor => actor);
        foreach (var member in fields.EnumerateObject()) schema.LoadValue(this, member.Name, member.Value);
    }

    /// <summary>
    /// Copies every persistent field from source onto this record while keeping this record's Id,
    /// its GearState instance and its encounter state. Both records must be outside an encounter,
    /// where the uncopied private deltas and folding flag are zero.
    /// </summary>
    internal void OverwriteFrom(CharacterState source)
    {
        if (InEncounter || source.InEncounter)
            throw new InvalidOperationException("A character record cannot be overwritten during an encounter.");
        Hp = source.Hp; MaxHp = source.MaxHp; Ep = source.Ep; MaxEp = source.MaxEp;
        Attack = source.Attack; Defence = source.Defence; Armour = source.Armour; Hit = source.Hit;
        Evade = source.Evade; SpecialAccuracy = source.SpecialAccuracy; Agility = source.Agility;
        Ether = source.Ether; EtherDefence = source.EtherDefence; WeaponId = source.WeaponId;
        WeightBase = source.WeightBase; WeightExtra = source.WeightExtra;
        AttackBonus = source.AttackBonus; DefenceBonus = source.DefenceBonus;
        AgilityBonus = source.AgilityBonus; EtherBonus = source.EtherBonus;
        EtherDefenceBonus = source.EtherDefenceBonus; HitBonus = source.HitBonus;
        EvadeBonus = source.EvadeBonus; Bonus30 = source.Bonus30; Bonus31 = source.Bonus31;
        WeaponTrait0 = source.WeaponTrait0; WeaponTrait2 = source.WeaponTrait2;
        WeaponTrait3 = source.WeaponTrait3; SecondWeaponTrait0 = source.SecondWeaponTrait0;
        SecondWeaponTrait2 = source.SecondWeaponTrait2; SecondWeaponTrait3 = source.SecondWeaponTrait3;
        WeightTenths = source.WeightTenths;
        // Arrays are copied into this record's existing arrays rather than replaced. CopyTo would
        // throw if the source array were longer, but records built by the constructor share the
        // same lengths.
        source.Ammunition.CopyTo(Ammunition, 0); Ammunition4 = source.Ammunition4;
        source.ExtraGuns.CopyTo(ExtraGuns, 0);
        PowerTrait0 = source.PowerTrait0; PowerTrait1 = source.PowerTrait1;
        PowerTrait2 = source.PowerTrait2; PowerTrait3 = source.PowerTrait3;
        Level = source.Level; EtherLevel = source.EtherLevel;
        Abilities0 = source.Abilities0; Abilities1 = source.Abilities1;
        Abilities2 = source.Abilities2; Abilities3 = source.Abilities3;
        GearCommandFlags = source.GearCommandFlags; PhysicalExp = source.PhysicalExp;
        EtherExp = source.EtherExp; PhysicalExpRemaining = source.PhysicalExpRemaining;
        // Status words move through the properties with both records outside an encounter, so both
        // sides use the non-encounter path of StatusValue.
        EtherExpRemaining = source.EtherExpRemaining; Status32 = source.Status32;
        Status34 = source.Status34; Status36 = source.Status36; Status38 = source.Status38;
        Status7c = source.Status7c; Status7e = source.Status7e; Status80 = source.Status80;
        Status82 = source.Status82; Status84 = source.Status84; Status86 = source.Status86;
        Status88 = source.Status88; Status8a = source.Status8a; Status8c = source.Status8c;
        Status8e = source.Status8e; CommandsEnabled = source.CommandsEnabled;
        EntityFlags = source.EntityFlags; CommandLoadout = source.CommandLoadout;
        CommandsDefault = source.CommandsDefault; KillTracker = source.KillTracker;
        StopTicks = source.StopTicks; ApPerTurn = source.ApPerTurn; ApStock = source.ApStock;
        LearningRate = source.LearningRate; LearningModifier = source.LearningModifier;
        source.Accessories.CopyTo(Accessories, 0); source.Proficiency.CopyTo(Proficiency, 0);
        source.StatusTimers.CopyTo(StatusTimers, 0);
        // Gear contents are copied by a JSON round trip: the source gear is written and then read
        // into this record's own GearState, so the two records keep separate gear instances.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) source.Gear.WriteSave(writer);
        // GetBuffer returns the stream's whole backing array, which can be longer than what was
        // written, so it is sliced to Length. The writer's using block ended first, so its output
        // is already flushed into the stream.
        using var document = JsonDocument.Parse(stream.GetBuffer().AsMemory(0, (int)stream.Length));
        Gear.ReadSave(document.RootElement);
    }
}
