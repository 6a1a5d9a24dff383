/*
 * Turns raw battle data from the disc into typed views. It exports fixed-offset character and Gear
 * fields as JSON, slices enemy records from an enemy-set file, decodes battle-formation rows and
 * arena positions and routes, lazily unpacks a battle resource bank, and reads tables from the
 * unpacked battle overlay. BattleSource.Load ties the first pieces together: a formation row names
 * an arena file and an enemy-set file, which are fetched through BramezoDisc, length-checked and
 * wrapped. Each enemy record holds a character record followed by a Gear record, both of
 * CharacterRecordLayout.Size bytes. BattleOverlayTables translates runtime addresses into offsets
 * in the unpacked overlay image, with a separate mapping for the Japanese build. Its readers check
 * table shapes and throw InvalidDataException when the data doesn't match.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Bramezo.Disc;

/// <summary>Character and Gear record fields.</summary>
public static class CharacterRecordLayout
{
    /// <summary>
    /// Length of one character or Gear record. The largest offset in either field table is 0xa1, so
    /// every field starts inside these 0xa4 bytes and the length checks in Fields cover all of
    /// them.
    /// </summary>
    public const int Size = 0xa4;
    public static JsonDocument Fields(ReadOnlySpan<byte> character, ReadOnlySpan<byte> gear)
    {
        // By operator precedence this reads as "character too short, or gear non-empty and too
        // short". An empty gear span is the accepted way to export character fields alone.
        if (character.Length < Size || gear.Length != 0 && gear.Length < Size) throw new InvalidDataException("A character or Gear record is shorter than 0xa4 bytes.");
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered output into the
        // stream before ToArray runs; reading the stream inside the block would see incomplete
        // JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // Properties appear in table order, character fields first. The gear_ prefix keeps
            // Gear names apart from character names in the same object.
            foreach (var field in Character) writer.WriteNumber(field.Name, field.Read(character));
            if (gear.Length != 0) foreach (var field in Gear) writer.WriteNumber(field.Name, field.Read(gear));
            writer.WriteEndObject();
        }
        // The bytes are parsed back into a JsonDocument, which is disposable and belongs to the
        // caller.
        return JsonDocument.Parse(stream.ToArray());
    }
    /// <summary>
    /// Each entry gives a name, a byte offset from the start of the character span and a width.
    /// Table order is output order, not offset order.
    /// </summary>
    public static readonly RecordField[] Character =
    [
        new("hp", 0x4c, RecordWidth.U16), new("max_hp", 0x4e, RecordWidth.U16),
        new("ep", 0x50, RecordWidth.U16), new("max_ep", 0x52, RecordWidth.U16),
        new("armour", 0x2d, RecordWidth.U8), new("command_loadout", 0x56, RecordWidth.U8),
        new("weapon_id", 0x6a, RecordWidth.U8), new("accessory_0", 0x74, RecordWidth.U8),
        new("accessory_1", 0x75, RecordWidth.U8), new("accessory_2", 0x76, RecordWidth.U8),
        new("power_trait0", 0x04, RecordWidth.U8), new("power_trait1", 0x0c, RecordWidth.U8),
        new("power_trait2", 0x14, RecordWidth.U8), new("power_trait3", 0x1c, RecordWidth.U8),
        new("attack", 0x58, RecordWidth.U8), new("defence", 0x59, RecordWidth.U8),
        new("agility", 0x5a, RecordWidth.U8), new("ether", 0x5b, RecordWidth.U8),
        new("ether_defence", 0x5c, RecordWidth.U8), new("hit", 0x5e, RecordWidth.U8),
        new("evade", 0x5f, RecordWidth.U8), new("special_accuracy", 0x60, RecordWidth.U8),
        new("learning_rate", 0x55, RecordWidth.U8), new("learning_modifier", 0xa1, RecordWidth.U8),
        new("proficiency_0", 0x90, RecordWidth.U16), new("proficiency_1", 0x92, RecordWidth.U16),
        new("proficiency_2", 0x94, RecordWidth.U16), new("proficiency_3", 0x96, RecordWidth.U16),
        new("proficiency_4", 0x98, RecordWidth.U16), new("proficiency_5", 0x9a, RecordWidth.U16),
        new("proficiency_6", 0x9c, RecordWidth.U16),
        new("physical_exp", 0x3c, RecordWidth.U32), new("ether_exp", 0x40, RecordWidth.U32),
        new("physical_exp_remaining", 0x44, RecordWidth.S32), new("ether_exp_remaining", 0x48, RecordWidth.S32),
        new("ether_level", 0x63, RecordWidth.U8), new("level", 0x62, RecordWidth.U8),
        new("kill_tracker", 0x3a, RecordWidth.U16), new("commands_enabled", 0x7a, RecordWidth.U16),
        new("weight_base", 0x77, RecordWidth.U8), new("weight_extra", 0x78, RecordWidth.U8),
        new("attack_bonus", 0x28, RecordWidth.U8), new("defence_bonus", 0x29, RecordWidth.U8),
        new("agility_bonus", 0x2a, RecordWidth.U8), new("ether_bonus", 0x2b, RecordWidth.U8),
        new("ether_defence_bonus", 0x2c, RecordWidth.U8), new("hit_bonus", 0x2e, RecordWidth.U8),
        new("evade_bonus", 0x2f, RecordWidth.U8), new("bonus30", 0x30, RecordWidth.U8),
        new("bonus31", 0x31, RecordWidth.U8), new("weapon_trait0", 0x00, RecordWidth.U16),
        new("weapon_trait2", 0x02, RecordWidth.U8), new("weapon_trait3", 0x03, RecordWidth.U8),
        new("second_weapon_trait0", 0x18, RecordWidth.U16), new("second_weapon_trait2", 0x1a, RecordWidth.U8),
        new("second_weapon_trait3", 0x1b, RecordWidth.U8),
        new("ammunition_0", 0x6f, RecordWidth.U8), new("ammunition_1", 0x70, RecordWidth.U8),
        new("ammunition_2", 0x71, RecordWidth.U8), new("ammunition_3", 0x72, RecordWidth.U8),
        new("weight_tenths", 0x79, RecordWidth.U8),
        new("extra_gun_0", 0x6b, RecordWidth.U8), new("extra_gun_1", 0x6c, RecordWidth.U8),
        new("extra_gun_2", 0x6d, RecordWidth.U8), new("extra_gun_3", 0x6e, RecordWidth.U8),
        new("status32", 0x32, RecordWidth.U16), new("status34", 0x34, RecordWidth.U16),
        new("status36", 0x36, RecordWidth.U16), new("status38", 0x38, RecordWidth.U16),
        new("status7c", 0x7c, RecordWidth.U16), new("status7e", 0x7e, RecordWidth.U16),
        new("status80", 0x80, RecordWidth.U16), new("status82", 0x82, RecordWidth.U16),
        new("status84", 0x84, RecordWidth.U16), new("status86", 0x86, RecordWidth.U16),
        new("status88", 0x88, RecordWidth.U16), new("status8a", 0x8a, RecordWidth.U16),
        new("status8c", 0x8c, RecordWidth.U16), new("status8e", 0x8e, RecordWidth.U16)
    ];
    /// <summary>
    /// Offsets here are relative to the start of the gear span passed to Fields, not to the enemy
    /// record that contains it.
    /// </summary>
    public static readonly RecordField[] Gear =
    [
        new("gear_hp", 0x60, RecordWidth.U32), new("gear_max_hp", 0x64, RecordWidth.U32),
        new("gear_fuel", 0x38, RecordWidth.U16), new("gear_max_fuel", 0x3a, RecordWidth.U16),
        new("gear_status7c", 0x7c, RecordWidth.U16), new("gear_agility", 0x98, RecordWidth.U8),
        new("gear_engine_output", 0x3c, RecordWidth.U8), new("gear_power_scale", 0x3f, RecordWidth.U8),
        new("gear_armour", 0x70, RecordWidth.U16),
        new("gear_power_trait0", 0x12, RecordWidth.U8), new("gear_power_trait1", 0x1a, RecordWidth.U8),
        new("gear_power_trait2", 0x22, RecordWidth.U8),
        new("gear_status80", 0x80, RecordWidth.U16), new("gear_status82", 0x82, RecordWidth.U16),
        new("gear_status84", 0x84, RecordWidth.U16), new("gear_status86", 0x86, RecordWidth.U16),
        new("gear_frame_id", 0x02, RecordWidth.U8), new("gear_engine_id", 0x03, RecordWidth.U8),
        new("gear_primary_weapon_id", 0x04, RecordWidth.U8), new("gear_secondary_weapon_id", 0x05, RecordWidth.U8),
        new("gear_tertiary_weapon_id", 0x07, RecordWidth.U8), new("gear_armour_id", 0x08, RecordWidth.U8),
        new("gear_second_gun_id", 0x0f, RecordWidth.U8), new("gear_attribute74", 0x74, RecordWidth.U8),
        new("gear_weapon_id", 0x0c, RecordWidth.U8), new("gear_engine_scale", 0x3d, RecordWidth.U8),
        new("gear_engine_response", 0x3e, RecordWidth.U8),
        new("gear_armour_bonus", 0x40, RecordWidth.U16), new("gear_ether_defence_bonus", 0x42, RecordWidth.U16),
        new("gear_accessory_weight", 0x44, RecordWidth.U16), new("gear_ability_flags", 0x48, RecordWidth.U16),
        new("gear_weight_penalty", 0x4a, RecordWidth.U8), new("gear_accuracy_bonus", 0x4c, RecordWidth.U8),
        new("gear_power_bonus", 0x4d, RecordWidth.U8), new("gear_attribute4e", 0x4e, RecordWidth.U8),
        new("gear_special_options", 0x4f, RecordWidth.U8),
        new("gear_element_fire", 0x50, RecordWidth.U8), new("gear_element_water", 0x51, RecordWidth.U8),
        new("gear_element_wind", 0x52, RecordWidth.U8), new("gear_element_earth", 0x53, RecordWidth.U8),
        new("gear_attribute54", 0x54, RecordWidth.U8), new("gear_attribute55", 0x55, RecordWidth.U8),
        new("gear_attribute56", 0x56, RecordWidth.U8), new("gear_attribute57", 0x57, RecordWidth.U8),
        new("gear_weapon_flags0", 0x5c, RecordWidth.U8), new("gear_weapon_flags1", 0x5d, RecordWidth.U8),
        new("gear_weapon_flags2", 0x5e, RecordWidth.U8), new("gear_weapon_flags3", 0x5f, RecordWidth.U8),
        new("gear_weight", 0x68, RecordWidth.U16), new("gear_ailment_mask", 0x6e, RecordWidth.U16),
        new("gear_ether_defence", 0x72, RecordWidth.U16), new("gear_weight_capacity", 0x75, RecordWidth.U8),
        new("gear_status7e", 0x7e, RecordWidth.U16),
        new("gear_frame_attribute9c", 0x9c, RecordWidth.U8), new("gear_frame_attribute9d", 0x9d, RecordWidth.U8),
        new("gear_frame_attribute9e", 0x9e, RecordWidth.U8), new("gear_frame_attribute9f", 0x9f, RecordWidth.U8),
        new("gear_weapon_status_mask0", 0x10, RecordWidth.U16), new("gear_weapon_accuracy0", 0x13, RecordWidth.U8),
        new("gear_weapon_status_chance0", 0x14, RecordWidth.U8),
        new("gear_weapon_status_mask1", 0x18, RecordWidth.U16), new("gear_weapon_accuracy1", 0x1b, RecordWidth.U8),
        new("gear_weapon_status_chance1", 0x1c, RecordWidth.U8),
        new("gear_weapon_status_mask2", 0x20, RecordWidth.U16), new("gear_weapon_accuracy2", 0x23, RecordWidth.U8),
        new("gear_weapon_status_chance2", 0x24, RecordWidth.U8),
        new("gear_accessory_0", 0x09, RecordWidth.U8), new("gear_accessory_1", 0x0a, RecordWidth.U8),
        new("gear_accessory_2", 0x0b, RecordWidth.U8),
        new("gear_status_duration_0", 0x88, RecordWidth.U8), new("gear_status_duration_1", 0x89, RecordWidth.U8),
        new("gear_status_duration_2", 0x8a, RecordWidth.U8), new("gear_status_duration_3", 0x8b, RecordWidth.U8),
        new("gear_status_duration_4", 0x8c, RecordWidth.U8), new("gear_status_duration_5", 0x8d, RecordWidth.U8),
        new("gear_status_duration_6", 0x8e, RecordWidth.U8), new("gear_status_duration_7", 0x8f, RecordWidth.U8),
        new("gear_status_duration_8", 0x90, RecordWidth.U8), new("gear_status_duration_9", 0x91, RecordWidth.U8),
        new("gear_status_duration_10", 0x92, RecordWidth.U8), new("gear_status_duration_11", 0x93, RecordWidth.U8),
        new("gear_status_duration_12", 0x94, RecordWidth.U8), new("gear_status_duration_13", 0x95, RecordWidth.U8),
        new("gear_status_duration_14", 0x96, RecordWidth.U8), new("gear_status_duration_15", 0x97, RecordWidth.U8)
    ];
}
/// <summary>One of the eight records embedded in a 2994-byte enemy-set file.</summary>
public sealed class EnemyRecord
{
    /// <summary>
    /// An enemy set holds Count records of Size bytes from offset Start: 0x32 + 8 × 0x170 = 0xbb2,
    /// the 2994 bytes of a full set.
    /// </summary>
    public const int Start = 0x32, Size = 0x170, Count = 8;
    /// <summary>
    /// Position of the record within its set, 0 to 7, as assigned by ReadSet.
    /// </summary>
    public required int Type { get; init; }
    /// <summary>
    /// Holds this record's own 0x170 bytes; every accessor below indexes it at fixed offsets.
    /// </summary>
    public required byte[] Bytes { get; init; }
    public ReadOnlySpan<byte> Character => Bytes.AsSpan(0, CharacterRecordLayout.Size);
    /// <summary>
    /// The Gear record follows the character record at 0xa4 and ends at 0x148, before the fields
    /// read below.
    /// </summary>
    public ReadOnlySpan<byte> Gear => Bytes.AsSpan(CharacterRecordLayout.Size, CharacterRecordLayout.Size);
    /// <summary>
    /// Exp is a 32-bit little-endian value at 0x14c and Gold an unsigned 16-bit one at 0x156.
    /// </summary>
    public uint Exp => BinaryPrimitives.ReadUInt32LittleEndian(Bytes.AsSpan(0x14c));
    public int Gold => BinaryPrimitives.ReadUInt16LittleEndian(Bytes.AsSpan(0x156));
    /// <summary>
    /// Items, chances and match values are stored as three two-byte arrays. Priority 0 reads 0x150,
    /// 0x152 and 0x154, and priority 1 reads 0x151, 0x153 and 0x155; priority itself isn't
    /// range-checked.
    /// </summary>
    public (int Item, int Chance, int Matches) Drop(int priority) => (Bytes[0x150 + priority], Bytes[0x152 + priority], Bytes[0x154 + priority]);
    public int EntityFlags => Bytes[0x15a]; public int StopTicks => Bytes[0x15c];
    /// <summary>
    /// Thirteen bytes, 0x15d through 0x169, all inside the record.
    /// </summary>
    public ReadOnlySpan<byte> StatusTimers => Bytes.AsSpan(0x15d, 13);

    public static EnemyRecord[] ReadSet(byte[] file)
    {
        // Longer files are accepted and their tail is ignored; shorter ones throw before any
        // record is built.
        if (file.Length < Start + Count * Size) throw new InvalidDataException($"Enemy set is {file.Length} bytes; {Count} records need 0x{Start + Count * Size:x}.");
        // The array range operator copies each slice, so records don't share storage with the
        // file. Record 3 spans 0x32 + 3 × 0x170 = 0x482 up to 0x5f2.
        return [.. Enumerable.Range(0, Count).Select(index => new EnemyRecord { Type = index, Bytes = file[(Start + index * Size)..(Start + (index + 1) * Size)] })];
    }
}
/// <summary>One row of the battle-formation table.</summary>
public readonly record struct BattleFormation(byte[] Row)
{
    /// <summary>
    /// No accessor checks Row's length, so a short row throws IndexOutOfRangeException when a
    /// missing byte is read.
    /// </summary>
    public int EnemySet => Row[0]; public int Flags => Row[1]; public int Arena => Row[2]; public int Event => Row[3];
    /// <summary>
    /// Bytes 4–7 hold one value per party slot.
    /// </summary>
    public int PartyRow(int slot) => Row[4 + slot];
    /// <summary>
    /// Bytes 8–15 hold one entry per enemy position: the low seven bits are the type, with 0x7f
    /// meaning no enemy, and the top bit is the mounted flag. For example, 0x85 is type 5 mounted,
    /// while both 0x7f and 0xff are empty.
    /// </summary>
    public bool HasEnemy(int index) => (Row[8 + index] & 0x7f) != 0x7f;
    public int EnemyType(int index) => Row[8 + index] & 0x7f;
    public bool EnemyMounted(int index) => (Row[8 + index] & 0x80) != 0;
    /// <summary>
    /// The hidden flag is the top bit of bytes 16–23, separate from the entry byte.
    /// </summary>
    public bool EnemyHidden(int index) => (Row[16 + index] & 0x80) != 0;
    /// <summary>
    /// Bytes 24–31 give each enemy's row in their low seven bits; the top bit is dropped.
    /// </summary>
    public int EnemyRow(int index) => Row[24 + index] & 0x7f;
    public bool EventEnabled => (Flags & 0x20) != 0;
}
/// <summary>Arena-configuration positions, Gear positions and routes for eight teams.</summary>
public sealed class BattleLayout
{
    public required (double X, double Z)[][] Positions { get; init; } // [team][source row]
    public required (double X, double Z)[][] GearPositions { get; init; } // [team][source row]
    public required List<(double X, double Z, bool Display)>[][] Routes { get; init; } // [team][slot]
    /// <summary>
    /// Indexed [team][slot]; true when byte 0 of that slot's route entry is zero.
    /// </summary>
    public required bool[][] Accessible { get; init; }

    /// <summary>
    /// Needs config to reach at least 0x340 bytes (positions 0x000–0x0ff, Gear positions
    /// 0x100–0x13f, routes 0x140–0x33f) but doesn't check it; short input throws from the span
    /// reads. Position reads two little-endian signed 16-bit values at at and at + 2 and divides
    /// each by 64, so a raw 320 becomes 5.0 and -64 becomes -1.0.
    /// </summary>
    public static BattleLayout Read(byte[] config, bool anyOnFoot)
    {
        (double X, double Z) Position(int at) => (BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at)) / 64.0, BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at + 2)) / 64.0);
        var positions = new (double X, double Z)[8][];
        for (var team = 0; team < 8; team++)
        {
            positions[team] = new (double X, double Z)[8];
            // Eight teams of eight rows, 4 bytes each: team 1 row 2 is at 32 + 8 = 0x28.
            for (var row = 0; row < 8; row++) positions[team][row] = Position(team * 32 + row * 4);
        }
        var gear = new (double X, double Z)[8][];
        // Two Gear positions per team, eight bytes apart: team 2 reads 0x110 and 0x114.
        for (var team = 0; team < 8; team++) gear[team] = [Position(0x100 + team * 8), Position(0x104 + team * 8)];
        var routes = new List<(double X, double Z, bool Display)>[8][];
        var accessible = new bool[8][];
        for (var team = 0; team < 8; team++)
        {
            routes[team] = new List<(double X, double Z, bool Display)>[8];
            accessible[team] = new bool[8];
            for (var slot = 0; slot < 8; slot++)
            {
                // Eight bytes per team and slot, with byte 0 the access flag and bytes 1–7 the
                // route. Team 1 slot 2 starts at 0x140 + 10 × 8 = 0x190.
                var at = 0x140 + (team * 8 + slot) * 8;
                var route = new List<(double X, double Z, bool Display)>();
                accessible[team][slot] = config[at] == 0;
                // When anyOnFoot is false, every route stays empty, but accessibility is still
                // read.
                if (anyOnFoot) for (var index = 1; index < 8; index++)
                {
                    var value = config[at + index];
                    // 0xff ends the route early; without it, all seven bytes become points.
                    if (value == 0xff) break;
                    // Bits 0–2 choose the position at (value & 7) × 32, the first row of that
                    // index in the positions block; bits 3–6 are ignored. For example, 0x83 gives
                    // the point at 0x60 with Display set.
                    var point = Position((value & 7) * 32);
                    route.Add((point.X, point.Z, (value & 0x80) != 0));
                }
                // Every slot gets a list, possibly empty, so Routes never holds null.
                routes[team][slot] = route;
            }
        }
        return new() { Positions = positions, GearPositions = gear, Routes = routes, Accessible = accessible };
    }
}
/// <summary>Formation, enemy set and arena configuration of one battle.</summary>
public sealed class BattleSource
{
    public const int EnemyDirectory = 13;
    public required BattleFormation Formation { get; init; }
    public required EnemyRecord[] Enemies { get; init; }
    public required byte[] ArenaConfiguration { get; init; }

    /// <summary>
    /// Reads the arena configuration and enemy set that the formation row names. The row itself is
    /// not length-checked.
    /// </summary>
    public static BattleSource Load(BramezoDisc disc, byte[] formationRow)
    {
        var formation = new BattleFormation(formationRow);
        // Arena files sit at odd indexes in directory 15: arena 3 is file 11.
        var arena = disc.DirectoryFile(15, 5 + formation.Arena * 2);
        // This check runs before the enemy set is read, so a short arena file fails first. Once
        // the 4-byte header is dropped, at least 0x514 bytes remain, which covers the 0x340 that
        // BattleLayout.Read indexes.
        if (arena.Length < 0x518) throw new InvalidDataException($"Arena {formation.Arena} configuration is {arena.Length} bytes.");
        // Enemy sets sit at even indexes in EnemyDirectory (set 4 is file 8), and ReadSet throws
        // if that file is short.
        return new()
        {
            Formation = formation,
            Enemies = EnemyRecord.ReadSet(disc.DirectoryFile(EnemyDirectory, formation.EnemySet * 2)),
            ArenaConfiguration = arena[4..]
        };
    }
}
/// <summary>Packed battle resources: items, common attacks, character attacks and Gear attacks.</summary>
public sealed class BattleBank
{
    /// <summary>
    /// The bank is file 1 of directory 12. ItemCount × ItemSize is 48 × 16 = 768 bytes.
    /// </summary>
    public const int Directory = 12, File = 1, ItemCount = 48, ItemSize = 16;
    /// <summary>
    /// Packed parts from the split bank file. _unpacked caches each part after its first unpack,
    /// index for index.
    /// </summary>
    private readonly byte[][] _parts;
    private readonly byte[]?[] _unpacked;
    public BattleBank(BramezoDisc disc)
    {
        // The split happens once per bank; unpacking waits until a part is first requested.
        _parts = ResourceContainer.Split(disc.DirectoryFile(Directory, File), 1, 255, true);
        _unpacked = new byte[_parts.Length][];
    }
    private byte[] Part(int index)
    {
        // The uint cast makes negative indexes fail the same bound check, and a zero-length part
        // counts as absent.
        if ((uint)index >= _parts.Length || _parts[index].Length == 0) throw new InvalidDataException($"Battle bank part {index} is absent ({_parts.Length} parts).");
        // ??= stores the unpacked bytes, so later calls return the same array without unpacking
        // again; changes a caller makes to it are seen by every later call.
        return _unpacked[index] ??= BramezoDisc.Unpack(_parts[index]);
    }
    public byte[] Items => Part(2);
    public byte[] CommonAttacks => Part(3);
    /// <summary>
    /// Characters 0–10 use parts 4–14.
    /// </summary>
    public byte[] CharacterAttacks(int character) => (uint)character >= 11 ? throw new ArgumentOutOfRangeException(nameof(character)) : Part(4 + character);
    /// <summary>
    /// Gear g uses part 16 + g. Only negative values are rejected here; indexes past the end fail
    /// in Part.
    /// </summary>
    public byte[] GearAttacks(int gear) => gear < 0 ? throw new ArgumentOutOfRangeException(nameof(gear)) : Part(16 + gear);
}
/// <summary>Battle-overlay arrays addressed by their runtime addresses.</summary>
public sealed class BattleOverlayTables
{
    public const int Directory = 1, File = 14, PartyCharacters = 11;
    /// <summary>
    /// Runtime address of image offset 0 in the non-Japanese build; JapanBase plays the same role
    /// for the Japanese build.
    /// </summary>
    public const uint Base = 0x8006_faf0;
    public const uint JapanBase = 0x8006_f180;
    public byte[] Image { get; }
    public bool IsJapanese { get; }
    public uint RuntimeBase => IsJapanese ? JapanBase : Base;
    /// <summary>
    /// The overlay is unpacked once, here; every reader indexes this image.
    /// </summary>
    public BattleOverlayTables(BramezoDisc disc) { Image = BramezoDisc.Unpack(disc.DirectoryFile(Directory, File)); IsJapanese = disc.IsJapanese; }
    /// <summary>
    /// Translates an address written in the non-Japanese layout into an image offset. For the
    /// Japanese build it also subtracts Base, then applies corrections tested in order: from
    /// 0x800c34b4 add 0xa8; the 32 bytes from 0x800c3468 move to 0x53834; from 0x800c2000 add 0xf0;
    /// 0x80070280–0x8007031f subtract 0x40. The 32-byte window must be tested before the 0x800c2000
    /// rule, which would otherwise claim it.
    /// </summary>
    private int At(uint address)
    {
        // For example, 0x800c34b4 is offset 0x539c4 in the non-Japanese image and 0x53a6c in the
        // Japanese one. The arithmetic is unsigned, so in the default unchecked context an address
        // below Base wraps to a large value rather than going negative, and fails the upper bound.
        long at = IsJapanese ? (address >= 0x800c_34b4 ? address - Base + 0xa8 : address is >= 0x800c_3468 and < 0x800c_3488 ? 0x53834 + (address - 0x800c_3468) : address >= 0x800c_2000 ? address - Base + 0xf0 : address is >= 0x8007_0280 and < 0x8007_0320 ? address - Base - 0x40 : address - Base) : address - Base;
        // Only the start offset is checked; a read that runs past the end throws from the span or
        // BinaryPrimitives call instead.
        if (at < 0 || at >= Image.Length) throw new InvalidDataException($"Address {address:x8} is outside the battle overlay.");
        return (int)at;
    }
    public uint Word(uint address) => BinaryPrimitives.ReadUInt32LittleEndian(Image.AsSpan(At(address)));
    public short Half(uint address) => BinaryPrimitives.ReadInt16LittleEndian(Image.AsSpan(At(address)));
    public ReadOnlySpan<byte> Bytes(uint address, int count) => Image.AsSpan(At(address), count);
    /// <summary>
    /// The Pointer readers take addresses read out of the image itself. These are real runtime
    /// addresses of the current build, so they subtract RuntimeBase directly, with no Japanese
    /// remapping.
    /// </summary>
    public uint PointerWord(uint pointer) => BinaryPrimitives.ReadUInt32LittleEndian(Image.AsSpan(AtPointer(pointer)));
    public short PointerHalf(uint pointer) => BinaryPrimitives.ReadInt16LittleEndian(Image.AsSpan(AtPointer(pointer)));
    public ReadOnlySpan<byte> PointerBytes(uint pointer, int count) => Image.AsSpan(AtPointer(pointer), count);
    /// <summary>
    /// The Japanese build always reports 9999; other builds read the cap from the overlay through
    /// ReadDamageCap.
    /// </summary>
    public int FootDamageCap => IsJapanese ? 9999 : this.ReadDamageCap(0x8009_564c);
    public int GearDamageCap => IsJapanese ? 9999 : this.ReadDamageCap(0x8009_d310);
    /// <summary>
    /// Only the low 16 bits of the word at 0x800c13c0 matter, and the Japanese build always reports
    /// false.
    /// </summary>
    public bool BattleFlashesDisabled => !IsJapanese && (Word(0x800c_13c0) & 0xffff) == 0;
    private int AtPointer(uint pointer)
    {
        // Comparing against RuntimeBase before subtracting keeps the unsigned difference from
        // wrapping.
        if (pointer < RuntimeBase || pointer - RuntimeBase >= Image.Length) throw new InvalidDataException($"Pointer {pointer:x8} is outside the battle overlay.");
        return (int)(pointer - RuntimeBase);
    }
    /// <summary>
    /// A zero word means no cap and maps to int.MaxValue. When the upper 16 bits are 0x3410, the
    /// cap is the low 16 bits, so 0x3410270f gives 9999; any other word also falls back to 9999.
    /// </summary>
    private int ReadDamageCap(uint address) { var value = Word(address); if (value == 0) return int.MaxValue; return value >> 16 == 0x3410 ? (int)value & 0xffff : 9999; }
    /// <summary>The battle overlay's 160-entry spline weight table.</summary>
    public int[] SplineWeights()
    {
        // The word at 0x800c3a68 is a pointer to the table and is followed with PointerWord. Entry
        // i is read at table + 4i, and each unsigned word is cast to int.
        uint table = Word(0x800c_3a68); var result = new int[160]; for (var index = 0; index < result.Length; index++) result[index] = (int)PointerWord(table + (uint)index * 4); return result;
    }
    /// <summary>The 24-byte basic technique chain table.</summary>
    public byte[] BasicChain() => Bytes(0x800c_34b4, 24).ToArray();
    /// <summary>Command selectors of one loadout: eight from the loadout's template, four from the hard-tech template and four from template 17; the rest stay 255.</summary>
    public int[] Mapping(int loadout, int character)
    {
        // Only loadouts 0–15 are accepted; template indexes 16–18 are read only as the hardTech
        // and skyGround templates below.
        if ((uint)loadout >= 16) throw new ArgumentOutOfRangeException(nameof(loadout), $"Command loadout {loadout} has no template (800c20f0 holds sixteen loadouts).");
        var mapping = new int[28]; Array.Fill(mapping, 255);
        // The word at 0x800c20f0 + 4 × index points to an eight-byte template, so loadout 3
        // follows the pointer at 0x800c20fc.
        byte[] Template(int index) => PointerBytes(Word(0x800c_20f0u + (uint)index * 4), 8).ToArray();
        // Character 7 takes its hard-tech entries from template 18; every other character uses
        // template 16.
        byte[] loadoutTemplate = Template(loadout), hardTech = Template(character == 7 ? 18 : 16), skyGround = Template(17);
        for (var index = 0; index < 8; index++) mapping[index] = loadoutTemplate[index];
        // Only the first four bytes of the hardTech and skyGround templates are used; entries
        // 16–27 keep the 255 fill.
        for (var index = 0; index < 4; index++) { mapping[8 + index] = hardTech[index]; mapping[12 + index] = skyGround[index]; }
        return mapping;
    }
    public int[][] Loadouts(int character)
    {
        var loadouts = new int[16][];
        // Each Mapping call rereads the pointer table, so this performs sixteen full reads.
        for (var loadout = 0; loadout < loadouts.Length; loadout++) loadouts[loadout] = Mapping(loadout, character);
        return loadouts;
    }
    /// <summary>13 deathblow input patterns and the row table shared by every command loadout.</summary>
    public (int[][] Patterns, int[] Rows) DeathblowPatterns()
    {
        // Before any pattern is read, two 13-word tables at 0x80070280 and 0x800702b8 are checked:
        // word i must equal the build's expected start address plus 4i, or the method throws. In
        // the Japanese build, both tables fall inside the window that At moves down by 0x40.
        foreach (var region in IsJapanese ? new[]{(0x8007_0280u, 0x8008_5284u), (0x8007_02b8u, 0x8008_5778u)} : new[]{(0x8007_0280u, 0x8008_5f6cu), (0x8007_02b8u, 0x8008_6464u)}) for (uint index = 0; index < 13; index++) if (Word(region.Item1 + 4 * index) != region.Item2 + 4 * index) throw new InvalidDataException("Unverified deathblow pattern dispatch.");
        var patterns = new int[13][];
        // Thirteen pointers at 0x800c3160, one per pattern, each pointing at a seven-byte row.
        for (uint index = 0; index < 13; index++)
        {
            // Terminated by 0xff, or exactly seven bytes.
            var row = PointerBytes(Word(0x800c_3160u + 4 * index), 7); var length = row.IndexOf((byte)0xff); if (length < 0) length = 7;
            // A row must hold one to four inputs, each 0, 2 or 3, followed only by 255 bytes, so a
            // row with no 0xff (length 7) is rejected. For 02 03 00 ff ff ff ff the length is 3
            // and the row passes.
            if (length is < 1 or > 4) throw new InvalidDataException("Unverified deathblow input pattern."); for (var slot = 0; slot < 7; slot++) if ((slot < length ? row[slot] is not (0 or 2 or 3) : row[slot] != 255)) throw new InvalidDataException("Unverified deathblow input pattern.");
            // All seven bytes are kept, padding included, so that row becomes [2, 3, 0, 255, 255,
            // 255, 255].
            patterns[index] = Array.ConvertAll(row.ToArray(), value => (int)value);
        }
        // Twelve words from 0x800c31ac must all hold the same pointer; any difference throws.
        var rowTable = Word(0x800c_31ac); for (uint index = 1; index < 12; index++) if (Word(0x800c_31ac + 4 * index) != rowTable) throw new InvalidDataException("Command loadouts select different deathblow rows.");
        var rows = Array.ConvertAll(PointerBytes(rowTable, 13).ToArray(), value => (int)value);
        // The thirteen row values must be a permutation of 0–12: after sorting, entry i must equal
        // i, so a duplicate or a value of 13 or more fails. The returned rows keep their original,
        // unsorted order.
        var sorted = (int[])rows.Clone(); Array.Sort(sorted); for (var index = 0; index < 13; index++) if (sorted[index] != index) throw new InvalidDataException("Unverified deathblow row table."); return (patterns, rows);
    }
    /// <summary>Resource index and index space of one on-foot technique animation: character 0-10 and animation 0x10-0xff.</summary>
    public (int ResourceIndex, int IndexSpace) TechniqueDrawing(int character, int animation)
    {
        if ((uint)character >= 11 || animation is < 0x10 or >= 0x100) throw new ArgumentException("An on-foot technique needs an ability animation.");
        // Each character's base comes from a signed 16-bit table at 0x800c3630, and the limit from
        // the table at 0x800c3648, just after those eleven entries. If the base were 40, animation
        // 0x12 would give index 42; with a limit of 50 the result is (42, 28), and an index of 50
        // or more would give 17.
        var index = animation - 16 + Half((uint)(0x800c_3630 + character * 2));
        // The uint cast makes negative indexes fail the 512 bound as well.
        var count = Half((uint)(0x800c_3648 + character * 2)); if ((uint)index >= 512) throw new InvalidDataException("Invalid technique ability resource."); return (index, index < count ? 28 : 17);
    }
}
