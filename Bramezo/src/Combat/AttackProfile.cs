/*
 * Turns a JSON array of attack records into per-target command pairs for the combat engine,
 * checking every record field against its operation and optionally packing four-byte descriptors.
 * Import packs the descriptors first, then walks the records in order. For each target, every
 * non-null record yields a main command followed by a PostAttack step that carries part of the
 * main command's flags and its element. Results are indexed by record position, so Records,
 * Descriptors and EtherCastBonuses share one length and one index.
 */
using System;
using System.Text.Json;
using CalnoDex.Combat;

namespace Bramezo.Combat;

/// <summary>Whole-file command records and byte-exact original attack descriptors.</summary>
public sealed class AttackProfile
{
    /// <summary>
    /// Character and Gear are copied unchanged from Import's optional arguments; -1 is what they
    /// hold when none is passed.
    /// </summary>
    public int Character = -1;
    public int Gear = -1;
    /// <summary>
    /// Indexed as [record][target slot][step]. A null record leaves its entry null, and within a
    /// record only the slots of the passed targets are filled, each with exactly two steps.
    /// </summary>
    public CommandStep<BramezoWorld, CombatCommand>[][][] Records { get; init; } = Array.Empty<CommandStep<BramezoWorld, CombatCommand>[][]>();
    /// <summary>
    /// Holds one packed value per record; it is 0 where no descriptor array was given or the entry
    /// was null.
    /// </summary>
    public uint[] Descriptors { get; init; } = Array.Empty<uint>();
    /// <summary>
    /// Holds one value per record; it is -1 where the record has no cast_bonus field.
    /// </summary>
    public int[] EtherCastBonuses { get; init; } = Array.Empty<int>();
    /// <summary>
    /// records must be a JSON array whose entries are either null or objects with an operation
    /// string. Leaving descriptors as default (Undefined) skips descriptor packing entirely.
    /// </summary>
    internal static AttackProfile Import(JsonElement records, BattleParticipant actor, BattleParticipant[] targets, int character = -1, int gear = -1, JsonElement descriptors = default)
    {
        var descriptorOut = new uint[records.GetArrayLength()];
        if (descriptors.ValueKind != JsonValueKind.Undefined)
        {
            // A supplied descriptor array must line up one-to-one with records, null entries
            // included.
            if (descriptors.GetArrayLength() != descriptorOut.Length)
                throw new ArgumentException("Original attack descriptors do not match their records.");
            for (var index = 0; index < descriptorOut.Length; index++)
            {
                var value = descriptors[index];
                if (value.ValueKind != JsonValueKind.Null)
                {
                    if (value.GetArrayLength() != 4)
                        throw new ArgumentException("Invalid original attack descriptor.");
                    // Packs the four bytes little-endian, so [1, 2, 0, 0] gives 1 | 2<<8 = 0x0201
                    // = 513; GetByte throws for values outside 0–255.
                    for (var shift = 0; shift < 4; shift++)
                        descriptorOut[index] |= (uint)value[shift].GetByte() << (shift * 8);
                }
            }
        }
        var out_ = new CommandStep<BramezoWorld, CombatCommand>[records.GetArrayLength()][][];
        var casts = new int[out_.Length];
        // The -1 marks records without cast_bonus, null records included.
        Array.Fill(casts, -1);
        for (var index = 0; index < out_.Length; index++)
        {
            var record = records[index];
            if (record.ValueKind == JsonValueKind.Null) continue;
            var operation = record.GetProperty("operation").GetString();
            if (record.TryGetProperty("cast_bonus", out var cast)) casts[index] = cast.GetInt32();
            foreach (var property in record.EnumerateObject())
            {
                // This is a whitelist of fields per operation, and any other field fails the whole
                // import, so a new JSON field needs both a clause here and a use in the switch
                // below. The fields operation, power and cast_bonus pass for every operation.
                var known = property.Name is "operation" or "power" ||
                    operation == "physical" && property.Name is "hit_modifier" or "attack_flags" or "defence_mode" or "power_components" or "power_mode" or "post_group" or "element" or "resist_mask" or "post_mask" ||
                    (operation is "status" or "gear_status") && property.Name is "accuracy" or "group" or "mask" ||
                    operation is "status" or "recovery" && property.Name == "attack_flags" ||
                    property.Name == "cast_bonus" ||
                    operation == "status_clear" && property.Name is "accuracy" or "mask" ||
                    operation is "drain" or "resource_damage" or "maximum_hp_damage" && property.Name is "accuracy" or "accuracy_mode" or "stat_selector" ||
                    operation == "gear_fuel" && property.Name == "stat_selector";
                if (!known) throw new ArgumentException("Unbound native attack field: " + property.Name);
            }
            // Eleven slots are indexed by target.Slot. A slot of 11 or more throws, and if two
            // targets share a slot only the later one's commands remain.
            out_[index] = new CommandStep<BramezoWorld, CombatCommand>[11][];
            foreach (var target in targets)
            {
                // The switch runs inside the target loop, so an unknown operation is rejected only
                // when targets is non-empty. Optional fields default to 0, except stat_selector
                // for the damage operations, which defaults to 6.
                var command = operation switch
                {
                    "physical" => new CombatCommand(CombatOperation.Physical, actor, target, record.GetProperty("power").GetInt32(), record.GetProperty("hit_modifier").GetInt32(), record.TryGetProperty("attack_flags", out var flags) ? flags.GetInt32() : 0, record.TryGetProperty("power_components", out var components) ? components.GetInt32() : 0, record.TryGetProperty("power_mode", out var mode) ? mode.GetInt32() : 0, record.TryGetProperty("defence_mode", out var defence) ? defence.GetInt32() : 0, record.TryGetProperty("element", out var element) ? element.GetInt32() : 0, actor.Slot < 3, false, 0, 0, 0, 0, record.TryGetProperty("resist_mask", out var resist) ? resist.GetInt32() : 0, 0),
                    "gear_status" => new CombatCommand(CombatOperation.GearStatus, actor, target, record.GetProperty("power").GetInt32(), 0, 0, 0, 0, 0, 0, false, false, 0, 0, record.GetProperty("accuracy").GetInt32(), record.GetProperty("group").GetInt32(), record.GetProperty("mask").GetInt32()),
                    "status" => new CombatCommand(CombatOperation.Status, actor, target, record.GetProperty("power").GetInt32(), 0, record.TryGetProperty("attack_flags", out var flags) ? flags.GetInt32() : 0, 0, 0, 0, 0, false, false, 0, 0, record.GetProperty("accuracy").GetInt32(), record.GetProperty("group").GetInt32(), record.GetProperty("mask").GetInt32()),
                    "status_clear" => new CombatCommand(CombatOperation.ClearStatus, actor, target, 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0, record.GetProperty("accuracy").GetByte(), 0, record.GetProperty("mask").GetByte()),
                    "healing" => new CombatCommand(CombatOperation.Healing, actor, target, record.GetProperty("power").GetInt32()),
                    "recovery" => new CombatCommand(CombatOperation.Recovery, actor, target, record.GetProperty("power").GetInt32(), 0, record.TryGetProperty("attack_flags", out var flags) ? flags.GetInt32() : 0),
                    "gear_fuel" => new CombatCommand(CombatOperation.GearFuel, actor, target, record.GetProperty("power").GetInt32(), 0, 0, 0, 0, 0, 0, false, false, record.GetProperty("stat_selector").GetInt32()),
                    "gear_repair" => new CombatCommand(CombatOperation.GearRepair, actor, target, record.GetProperty("power").GetInt32()),
                    "gear_frame_repair" => new CombatCommand(CombatOperation.GearFrameRepair, actor, target),
                    "gear_ether_repair" => new CombatCommand(CombatOperation.GearEtherRepair, actor, target, record.GetProperty("power").GetInt32()),
                    "gear_defence_restore" => new CombatCommand(CombatOperation.GearDefenceRestore, actor, target),
                    "gear_status_clear" => new CombatCommand(CombatOperation.GearStatusClear, actor, target),
                    "gear_mode4" => new CombatCommand(CombatOperation.GearMode4, actor, target),
                    "maximum_hp_damage" or "resource_damage" => new CombatCommand(CombatOperation.ResourceDamage, actor, target, record.GetProperty("power").GetInt32(), 0, 0, 0, 0, 0, 0, false, false, record.TryGetProperty("stat_selector", out var selector) ? selector.GetInt32() : 6, record.GetProperty("accuracy_mode").GetInt32(), record.GetProperty("accuracy").GetInt32(), 0, 0, 0),
                    "drain" => new CombatCommand(CombatOperation.Drain, actor, target, record.GetProperty("power").GetInt32(), 0, 0, 0, 0, 0, 0, false, false, record.GetProperty("stat_selector").GetInt32(), record.GetProperty("accuracy_mode").GetInt32(), record.GetProperty("accuracy").GetInt32(), 0, 0, 0),
                    _ => throw new ArgumentException("Unconverted native attack operation.")
                };
                // post is the 2048 bit of a physical record's attack_flags, kept only when
                // post_group is present; otherwise it is 0.
                var post = operation == "physical" && record.TryGetProperty("post_group", out _) ? command.AttackFlags & 2048 : 0;
                // The PostAttack step gets post combined with the 256 bit of the main flags, since
                // & binds tighter than |. For example, flags 2304 with post_group give 2048 | 256
                // = 2304. post_group and post_mask are read only when post is non-zero, and in
                // that case post_mask must also exist.
                out_[index][target.Slot] = new CommandStep<BramezoWorld, CombatCommand>[]
                {
                    new(command),
                    new(new CombatCommand(CombatOperation.PostAttack, actor, target, 0, 0, post | command.AttackFlags & 256, 0, 0, 0, command.Element, actor.Slot < 3, !ReferenceEquals(actor, target), 0, 0, 0, post == 0 ? 0 : record.GetProperty("post_group").GetInt32(), post == 0 ? 0 : record.GetProperty("post_mask").GetInt32()))
                };
            }
        }
        // The built arrays are handed over as they are, with casts becoming EtherCastBonuses.
        return new AttackProfile { Character = character, Gear = gear, Records = out_, Descriptors = descriptorOut, EtherCastBonuses = casts };
    }
}
