/*
 * Loads the new-game state image from the disc (file 1 of directory 16), rejects it if shorter
 * than 0x231c bytes, and passes it to GearKernelRecords.Register before returning it. InitialField
 * and InitialEntry read single words from that image, and World decodes a state image into a
 * JsonObject. World covers the party, party availability, each character's record and assigned
 * Gear record, the inventory banks, the ammunition counters and gold. The offset tables drive
 * World: each entry names a JSON key, a byte offset inside a fixed-size record and a format code
 * that Read understands. Create, InitialField and InitialEntry each call StateImage, so each call
 * reloads and registers the file again.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>
/// The ordinary first selection of the original game's kernel/world transaction.
/// </summary>
public static partial class BramezoNewGame
{
    /// <summary>
    /// Directory index and file index passed to disc.DirectoryFile to fetch the state image.
    /// </summary>
    public const int KernelDirectory = 16;
    public const int StateFile = 1;
    /// <summary>
    /// Minimum accepted image length; longer images pass the checks in StateImage and World.
    /// </summary>
    public const int StateSize = 0x231c;
    /// <summary>
    /// Number of character records World walks (0–10); party slots and the availability mask also
    /// accept id 11.
    /// </summary>
    internal const int Characters = 11;
    /// <summary>
    /// Character c's record starts at 0x26c + c * 0xa4; for example, c = 2 gives 0x3b4. The 11
    /// records end at 0x978, where the Gear records begin.
    /// </summary>
    internal const int CharacterRecords = 0x26c;
    internal const int GearRecords = 0x978;
    internal const int RecordSize = 0xa4;
    /// <summary>
    /// Each character has a 32-byte ability block at 0x16c0 + c * 32.
    /// </summary>
    internal const int AbilityRecords = 0x16c0;
    /// <summary>
    /// 96 one-byte counters run from 0x22b8 to 0x2317, just before the party-lock mask at 0x2318.
    /// </summary>
    internal const int AmmunitionCounters = 0x22b8;
    internal const int AmmunitionCount = 96;

    /// <summary>
    /// Items and Counts are start offsets of parallel byte arrays, each Slots long. Unit becomes
    /// the high byte of the item key, so unit 1 slot 0 pairs the id at 0x1d9c with the count at
    /// 0x1d38.
    /// </summary>
    internal static readonly (int Unit, int Items, int Counts, int Slots)[] InventoryBanks =
    [
        (0, 0x2026, 0x1f90, 150),
        (1, 0x1d9c, 0x1d38, 100),
        (2, 0x1ec8, 0x1e00, 200),
        (3, 0x2120, 0x20bc, 100),
        (4, 0x221a, 0x2184, 150)
    ];

    /// <summary>
    /// Each entry gives a JSON key, an offset inside a character record and a Read format code; 'H'
    /// is an unsigned 16-bit value, 'I' an unsigned 32-bit value and 'i' a signed 32-bit value.
    /// </summary>
    internal static readonly (string Name, int Offset, char Format)[] CharacterFields =
    [
        ("hp", 0x4c, 'H'), ("max_hp", 0x4e, 'H'), ("ep", 0x50, 'H'), ("max_ep", 0x52, 'H'),
        ("armour", 0x2d, 'B'), ("command_loadout", 0x56, 'B'), ("weapon_id", 0x6a, 'B'),
        ("accessory_0", 0x74, 'B'), ("accessory_1", 0x75, 'B'), ("accessory_2", 0x76, 'B'),
        ("power_trait0", 0x04, 'B'), ("power_trait1", 0x0c, 'B'), ("power_trait2", 0x14, 'B'),
        ("power_trait3", 0x1c, 'B'), ("attack", 0x58, 'B'), ("defence", 0x59, 'B'),
        ("agility", 0x5a, 'B'), ("ether", 0x5b, 'B'), ("ether_defence", 0x5c, 'B'),
        ("hit", 0x5e, 'B'), ("evade", 0x5f, 'B'), ("special_accuracy", 0x60, 'B'),
        ("learning_rate", 0x55, 'B'), ("learning_modifier", 0xa1, 'B'), ("proficiency_0", 0x90, 'H'),
        ("proficiency_1", 0x92, 'H'), ("proficiency_2", 0x94, 'H'), ("proficiency_3", 0x96, 'H'),
        ("proficiency_4", 0x98, 'H'), ("proficiency_5", 0x9a, 'H'), ("proficiency_6", 0x9c, 'H'),
        ("physical_exp", 0x3c, 'I'), ("ether_exp", 0x40, 'I'), ("physical_exp_remaining", 0x44, 'i'),
        ("ether_exp_remaining", 0x48, 'i'), ("ether_level", 0x63, 'B'), ("level", 0x62, 'B'),
        ("kill_tracker", 0x3a, 'H'), ("commands_enabled", 0x7a, 'H'), ("weight_base", 0x77, 'B'),
        ("weight_extra", 0x78, 'B'), ("attack_bonus", 0x28, 'B'), ("defence_bonus", 0x29, 'B'),
        ("agility_bonus", 0x2a, 'B'), ("ether_bonus", 0x2b, 'B'), ("ether_defence_bonus", 0x2c, 'B'),
        ("hit_bonus", 0x2e, 'B'), ("evade_bonus", 0x2f, 'B'), ("bonus30", 0x30, 'B'),
        ("bonus31", 0x31, 'B'), ("weapon_trait0", 0x00, 'H'),
        ("weapon_trait2", 0x02, 'B'), ("weapon_trait3", 0x03, 'B'), ("second_weapon_trait0", 0x18, 'H'),
        ("second_weapon_trait2", 0x1a, 'B'), ("second_weapon_trait3", 0x1b, 'B'), ("ammunition_0", 0x6f, 'B'),
        ("ammunition_1", 0x70, 'B'), ("ammunition_2", 0x71, 'B'), ("ammunition_3", 0x72, 'B'),
        ("ammunition_4", 0x73, 'B'),
        ("weight_tenths", 0x79, 'B'), ("extra_gun_0", 0x6b, 'B'), ("extra_gun_1", 0x6c, 'B'),
        ("extra_gun_2", 0x6d, 'B'), ("extra_gun_3", 0x6e, 'B'), ("status32", 0x32, 'H'),
        ("status34", 0x34, 'H'), ("status36", 0x36, 'H'), ("status38", 0x38, 'H'),
        ("status7c", 0x7c, 'H'), ("status7e", 0x7e, 'H'), ("status80", 0x80, 'H'),
        ("status82", 0x82, 'H'), ("status84", 0x84, 'H'), ("status86", 0x86, 'H'),
        ("status88", 0x88, 'H'), ("status8a", 0x8a, 'H'), ("status8c", 0x8c, 'H'),
        ("status8e", 0x8e, 'H')
    ];

    /// <summary>
    /// Offsets here are relative to a Gear record. The gear_ prefix keeps these keys apart from the
    /// character keys written into the same JSON object.
    /// </summary>
    internal static readonly (string Name, int Offset, char Format)[] GearFields =
    [
        ("gear_hp", 0x60, 'I'), ("gear_max_hp", 0x64, 'I'), ("gear_fuel", 0x38, 'H'),
        ("gear_max_fuel", 0x3a, 'H'), ("gear_status7c", 0x7c, 'H'), ("gear_agility", 0x98, 'B'),
        ("gear_engine_output", 0x3c, 'B'), ("gear_power_scale", 0x3f, 'B'), ("gear_armour", 0x70, 'H'),
        ("gear_power_trait0", 0x12, 'B'), ("gear_power_trait1", 0x1a, 'B'), ("gear_power_trait2", 0x22, 'B'),
        ("gear_status80", 0x80, 'H'), ("gear_status82", 0x82, 'H'), ("gear_status84", 0x84, 'H'),
        ("gear_status86", 0x86, 'H'), ("gear_frame_id", 0x2, 'B'), ("gear_engine_id", 0x3, 'B'),
        ("gear_primary_weapon_id", 0x4, 'B'), ("gear_secondary_weapon_id", 0x5, 'B'),
        ("gear_tertiary_weapon_id", 0x7, 'B'), ("gear_armour_id", 0x8, 'B'), ("gear_second_gun_id", 0xF, 'B'),
        ("gear_attribute74", 0x74, 'B'), ("gear_weapon_id", 0xC, 'B'), ("gear_engine_scale", 0x3d, 'B'),
        ("gear_engine_response", 0x3e, 'B'), ("gear_armour_bonus", 0x40, 'H'),
        ("gear_ether_defence_bonus", 0x42, 'H'), ("gear_accessory_weight", 0x44, 'H'),
        ("gear_ability_flags", 0x48, 'H'), ("gear_weight_penalty", 0x4a, 'B'),
        ("gear_accuracy_bonus", 0x4c, 'B'), ("gear_power_bonus", 0x4d, 'B'),
        ("gear_attribute4e", 0x4e, 'B'), ("gear_special_options", 0x4f, 'B'),
        ("gear_element_fire", 0x50, 'B'), ("gear_element_water", 0x51, 'B'),
        ("gear_element_wind", 0x52, 'B'), ("gear_element_earth", 0x53, 'B'),
        ("gear_attribute54", 0x54, 'B'), ("gear_attribute55", 0x55, 'B'),
        ("gear_attribute56", 0x56, 'B'), ("gear_attribute57", 0x57, 'B'),
        ("gear_weapon_flags0", 0x5c, 'B'), ("gear_weapon_flags1", 0x5d, 'B'),
        ("gear_weapon_flags2", 0x5e, 'B'), ("gear_weapon_flags3", 0x5f, 'B'),
        ("gear_weight", 0x68, 'H'), ("gear_ailment_mask", 0x6e, 'H'),
        ("gear_ether_defence", 0x72, 'H'), ("gear_weight_capacity", 0x75, 'B'),
        ("gear_status7e", 0x7e, 'H'), ("gear_frame_attribute9c", 0x9c, 'B'),
        ("gear_frame_attribute9d", 0x9d, 'B'), ("gear_frame_attribute9e", 0x9e, 'B'),
        ("gear_frame_attribute9f", 0x9f, 'B'), ("gear_weapon_status_mask0", 0x10, 'H'),
        ("gear_weapon_accuracy0", 0x13, 'B'), ("gear_weapon_status_chance0", 0x14, 'B'),
        ("gear_weapon_status_mask1", 0x18, 'H'), ("gear_weapon_accuracy1", 0x1b, 'B'),
        ("gear_weapon_status_chance1", 0x1c, 'B'), ("gear_weapon_status_mask2", 0x20, 'H'),
        ("gear_weapon_accuracy2", 0x23, 'B'), ("gear_weapon_status_chance2", 0x24, 'B'),
        ("gear_accessory_0", 0x9, 'B'), ("gear_accessory_1", 0xa, 'B'), ("gear_accessory_2", 0xb, 'B'),
        ("gear_status_duration_0", 0x88, 'B'), ("gear_status_duration_1", 0x89, 'B'),
        ("gear_status_duration_2", 0x8a, 'B'), ("gear_status_duration_3", 0x8b, 'B'),
        ("gear_status_duration_4", 0x8c, 'B'), ("gear_status_duration_5", 0x8d, 'B'),
        ("gear_status_duration_6", 0x8e, 'B'), ("gear_status_duration_7", 0x8f, 'B'),
        ("gear_status_duration_8", 0x90, 'B'), ("gear_status_duration_9", 0x91, 'B'),
        ("gear_status_duration_10", 0x92, 'B'), ("gear_status_duration_11", 0x93, 'B'),
        ("gear_status_duration_12", 0x94, 'B'), ("gear_status_duration_13", 0x95, 'B'),
        ("gear_status_duration_14", 0x96, 'B'), ("gear_status_duration_15", 0x97, 'B')
    ];

    /// <summary>
    /// Decodes little-endian values, with lowercase codes signed and uppercase unsigned. The result
    /// is widened to long so unsigned 32-bit values keep their range, and an unknown code throws.
    /// Slicing throws if the value runs past the end of data.
    /// </summary>
    static long Read(ReadOnlySpan<byte> data, int offset, char encoding) => encoding switch
    {
        'B' => data[offset],
        'b' => unchecked((sbyte)data[offset]),
        'H' => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]),
        'h' => BinaryPrimitives.ReadInt16LittleEndian(data[offset..]),
        'I' => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]),
        'i' => BinaryPrimitives.ReadInt32LittleEndian(data[offset..]),
        _ => throw new ArgumentOutOfRangeException(nameof(encoding))
    };

    /// <summary>
    /// Creates and registers the exact parsed Gear state loaded by ordinary new-game start.
    /// </summary>
    public static byte[] StateImage(BramezoDisc disc)
    {
        // A fresh copy is fetched on every call, so callers must not expect a shared instance.
        byte[] data = disc.DirectoryFile(KernelDirectory, StateFile);
        if (data.Length < StateSize)
            throw new InvalidDataException(
                $"The initial game state (directory {KernelDirectory} file {StateFile}) is {data.Length} bytes, shorter than 0x{StateSize:x}.");
        // Registration happens only after the length check and on every call, including those made
        // through InitialField and InitialEntry.
        GearKernelRecords.Register(data);
        return data;
    }

    /// <summary>
    /// Keeps only the low 14 bits of the word at 0x231a; a stored 0xC123 gives 0x0123.
    /// </summary>
    public static int InitialField(BramezoDisc disc) =>
        BinaryPrimitives.ReadUInt16LittleEndian(StateImage(disc).AsSpan(0x231a)) & 0x3fff;

    /// <summary>
    /// Returns the word at 0x2320 unmasked.
    /// </summary>
    public static int InitialEntry(BramezoDisc disc) =>
        BinaryPrimitives.ReadUInt16LittleEndian(StateImage(disc).AsSpan(0x2320));

    /// <summary>
    /// Extracts ordinary new-game party, inventory, money, Gear and Character fields.
    /// </summary>
    public static JsonObject World(ReadOnlySpan<byte> data)
    {
        // World accepts any span, not only a disc image, so it repeats the minimum-length check.
        if (data.Length < StateSize)
            throw new InvalidDataException("Truncated initial game state.");

        var party = new JsonArray();
        // Three party slots sit at 0x1D34–0x1D36; 255 marks an empty slot and is skipped. Ids 0–11
        // are kept, any other id throws, and a party with no members also throws.
        for (int slot = 0; slot < 3; slot++)
        {
            int character = data[0x1D34 + slot];
            if (character == 255)
                continue;
            if (character > 10 && character != Characters)
                throw new InvalidDataException(
                    $"Initial party slot {slot} names character {character}.");
            party.Add(character);
        }
        if (party.Count == 0)
            throw new InvalidDataException("The initial party is empty.");

        // Bit c of the mask at 0x1D30 lists character c as available, for bits 0–11; for example,
        // 0x0005 gives [0, 2]. Bit c of the mask at 0x2318 becomes that character's party_locked
        // flag.
        int available = BinaryPrimitives.ReadUInt16LittleEndian(data[0x1D30..]);
        int locked = BinaryPrimitives.ReadUInt16LittleEndian(data[0x2318..]);
        var availableParty = new JsonArray();
        for (int character = 0; character <= Characters; character++)
            if ((available & (1 << character)) != 0)
                availableParty.Add(character);

        var assigned = new JsonObject();
        var stats = new JsonObject();
        for (int c = 0; c < Characters; c++)
        {
            int record = CharacterRecords + c * RecordSize;
            // The Gear index byte is read as signed, so 0xFF becomes -1, meaning no Gear. Values
            // from -1 to 19 are accepted and anything else throws.
            sbyte gear = unchecked((sbyte)data[record + 0xa0]);
            if (gear < -1 || gear >= 20)
                throw new InvalidDataException($"Character {c} is assigned Gear {gear}.");
            // Keys are decimal strings because JsonObject keys must be strings.
            assigned[c.ToString()] = gear;

            var values = new JsonObject();
            foreach (var (name, offset, format) in CharacterFields)
                values[name] = Read(data, record + offset, format);
            // Reads the byte at offset 0x17, the word at 0x1a and four words at offsets 0, 2, 4
            // and 6 of the character's ability block.
            int ability = AbilityRecords + c * 32;
            values["ap_per_turn"] = data[ability + 0x17];
            values["gear_command_flags"] = BinaryPrimitives.ReadUInt16LittleEndian(
                data[(ability + 0x1a)..]);
            for (int abilityIndex = 0; abilityIndex < 4; ++abilityIndex)
                values[$"abilities_{abilityIndex}"] = BinaryPrimitives.ReadUInt16LittleEndian(
                    data[(ability + abilityIndex * 2)..]);
            values["party_locked"] = (locked & (1 << c)) != 0;
            // Gear fields are added only for an assigned Gear. Index 19, the highest, starts at
            // 0x978 + 19 * 0xa4 = 0x15a4 and ends before the ability blocks at 0x16c0.
            if (gear >= 0)
                foreach (var (name, offset, format) in GearFields)
                    values[name] = Read(data, GearRecords + gear * RecordSize + offset, format);
            stats[c.ToString()] = values;
        }

        var inventory = new JsonObject();
        var banks = new JsonObject();
        foreach (var (unit, items, counts, slots) in InventoryBanks)
        {
            var bank = new JsonArray();
            for (int slot = 0; slot < slots; slot++)
            {
                int itemId = data[items + slot];
                int count = data[counts + slot];
                // A slot counts only if its id is neither 0 nor 255 and its count is above zero;
                // any other slot becomes -1 in the bank list, so list positions match slot
                // numbers.
                if (itemId != 0 && itemId != 255 && count > 0)
                {
                    // The key is unit * 256 + id and the count is capped at 99; unit 2, id 5,
                    // count 120 stores "517" = 99. If an id repeats within a unit, the later
                    // slot's count replaces the earlier one.
                    inventory[(unit * 256 + itemId).ToString()] = Math.Min(99, count);
                    bank.Add(unit * 256 + itemId);
                }
                else
                {
                    bank.Add(-1);
                }
            }
            banks[unit.ToString()] = bank;
        }

        var ammunition = new JsonArray();
        // The counters are copied as raw bytes in index order.
        for (int i = 0; i < AmmunitionCount; i++)
            ammunition.Add(data[AmmunitionCounters + i]);

        // The party_frame_mask word at 0x1d32 and the gold double word at 0x1924 are passed
        // through undecoded.
        return new JsonObject
        {
            ["party"] = party, ["party_frame_mask"] = BinaryPrimitives.ReadUInt16LittleEndian(data[0x1d32..]),
            ["available_party"] = availableParty, ["assigned_gears"] = assigned,
            ["inventory"] = inventory, ["inventory_slots"] = banks,
            ["gold"] = BinaryPrimitives.ReadUInt32LittleEndian(data[0x1924..]),
            ["ammunition_counters"] = ammunition, ["character_stats"] = stats
        };
    }

    public static BramezoWorld Create(BramezoDisc disc)
    {
        // Loads and registers the image once and passes that same array to Campaign.
        byte[] state = StateImage(disc);
        BramezoWorld world = Campaign(state);
        // ToArray copies the first 0x2358 bytes, so later changes to state do not reach
        // RecordCarried. AsSpan throws if the image is shorter than that.
        world.RecordCarried = state.AsSpan(0, 0x00002358).ToArray();
        return world;
    }
}
