/*
 * Builds one JSON battle seed for a field's encounter formation and a caller-chosen party, reading
 * every value from Disc data. Build loads the formation and its enemy set, checks the seating,
 * then streams the sections through one Utf8JsonWriter in a fixed order: formation header,
 * enemies, arena layout, enemy attacks, party kits, record delays, attack chain, deathblow
 * patterns, controls, consumables, results, the optional guest and a source footer. Each private
 * helper writes one section into the shared writer, and DecodeAll and WriteRecords serve both
 * enemy and party tables so records and descriptors stay index-aligned. The buffered output is
 * parsed back into a JsonDocument that the caller must dispose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Bramezo.Disc;

/// <summary>
/// Decodes a Disc field's encounter table into one battle seed.
///
/// Every input is Disc data: the encounter triple, the formation, the enemy set, the technique
/// table, the drawing tables, the menu-control blocks, the resource file. Nothing is copied from a
/// reference artefact. The output carries both what is verified exactly and what this model still
/// idealises; the consumer states which it simulates and how faithfully.
/// </summary>
public static class BattleEncounterSource
{
    /// <summary>
    /// Directory and file index of the kernel file, fetched through DirectoryFile; its bytes feed
    /// GearKernelRecords, the progression gate and the guest's Gear record.
    /// </summary>
    public const int KernelDirectory = 16;
    public const int KernelFile = 1;
    // The formation flag that seats the separately modelled guest, the guest's character slot 10
    // and its Gear record.
    public const int EscortFlag = 16;
    /// <summary>
    /// Character and Gear numbers the guest is seated and written with; EscortCharacter also falls
    /// inside the eleven loadout members written by WriteControls.
    /// </summary>
    public const int EscortCharacter = 10;
    public const int EscortGear = 17;

    /// <summary>
    /// Five drop categories, written verbatim and in this order under results.categories.
    /// </summary>
    public static readonly int[] DropCategories = [1, 2, 0, 3, 4];

    /// <summary>The per-state &amp; per-outcome allowed-menu bytes of the designated handler.</summary>
    public static readonly (int State, int[][] Bytes)[] MenuRoutes =
    [
        (1, [[7, 0x400], [2, 0x10], [3, 0x00], [4, 0x20, 10, 0x100]]),
        (2, [[1, 0x40, 7, 0x400], [8, 0x10], [3, 0x00], [4, 0x20, 10, 0x100]]),
        (3, [[1, 0x40, 7, 0x400], [2, 0x10], [9, 0x80], [4, 0x20, 10, 0x100]]),
        (4, [[1, 0x40, 7, 0x400], [2, 0x10], [3, 0x00], [10, 0x100]]),
        (7, [[1, 0x40], [8, 0x10], [9, 0x80, 3, 0x00], [10, 0x100, 4, 0x20]]),
        (8, [[7, 0x400, 1, 0x40], [2, 0x10], [9, 0x80, 3, 0x00], [10, 0x100, 4, 0x20]]),
        (9, [[7, 0x400, 1, 0x40], [8, 0x10], [3, 0x00], [10, 0x100, 4, 0x20]]),
        (10, [[7, 0x400, 1, 0x40], [8, 0x10], [9, 0x80, 3, 0x00], [4, 0x20]]),
        (16, [[21, 4], [17, 8], [18, 0], [19, 0x200, 24, 0x800]]),
        (17, [[16, 0x40], [22, 8], [18, 0], [19, 0x200, 24, 0x800]]),
        (18, [[16, 0x40], [17, 8], [23, 0x80], [19, 0x200, 24, 0x800]]),
        (19, [[16, 0x40], [17, 8], [18, 0], [24, 0x800]]),
        (21, [[16, 0x40], [22, 8], [23, 0x80, 18, 0], [24, 0x800, 19, 0x200]]),
        (22, [[21, 4, 16, 0x40], [17, 8], [23, 0x80, 18, 0], [24, 0x800, 19, 0x200]]),
        (23, [[21, 4, 16, 0x40], [22, 8], [18, 0], [24, 0x800, 19, 0x200]]),
        (24, [[21, 4, 16, 0x40], [22, 8], [23, 0x80, 18, 0], [19, 0x200]])
    ];

    /// <summary>
    /// Convenience overload: loads the field's archive only to take its encounter bytes, then
    /// defers to the full overload with every other argument unchanged.
    /// </summary>
    public static JsonDocument Build(BramezoDisc disc, int field, int formationIndex,
        IReadOnlyList<BattleFighter> fighters, Func<int, byte?>? aboveUnpack = null)
        => Build(disc, field, FieldArchive.Load(disc, field).Encounters, formationIndex, fighters,
            aboveUnpack);

    public static JsonDocument Build(
        BramezoDisc disc,
        int field,
        byte[] encounters,
        int formationIndex,
        IReadOnlyList<BattleFighter> fighters,
        Func<int, byte?>? aboveUnpack = null)
    {
        // Resolves the formation index into the encounter bytes first, so every later section
        // reads the same formation and enemy set.
        var source = BattleSource.Load(
            disc,
            BattleArenaSource.Formation(encounters, formationIndex));
        var formation = source.Formation;
        bool escort = (formation.Flags & EscortFlag) != 0;
        // Seating is checked before any output, so a bad party fails with nothing written; zero or
        // four and more fighters throw.
        if (fighters.Count is < 1 or > 3)
            throw new ArgumentException(
                $"A battle seats one to three fighters, not {fighters.Count}.");
        // With the guest flag set, exactly one fighter may be passed and it must be mounted; the
        // guest then fills party slots 1 and 2 later on.
        if (escort && (fighters.Count != 1 || !fighters[0].Mounted))
            throw new ArgumentException(
                "A guest-Gear formation seats party slot 0 alone, mounted (801e4120).");

        var bank = new BattleBank(disc);
        var overlay = new BattleOverlayTables(disc);
        var kernel = disc.DirectoryFile(KernelDirectory, KernelFile);
        // Registered once per build, ahead of every record decode and layout read below.
        GearKernelRecords.Register(kernel);
        bool mounted = false;
        // The flag handed to BattleLayout.Read starts false and turns true as soon as any fighter
        // is not mounted; for example, one mounted and one foot fighter set it.
        foreach (var fighter in fighters)
            mounted |= !fighter.Mounted;
        // A foot fighter is the ground model, and so is any foot enemy: a formation mixing the two
        // keeps both geometries.
        for (int slot = 0; slot < 8; slot++)
            mounted |= formation.HasEnemy(slot) && !formation.EnemyMounted(slot);

        // Reads the arena's positions, routes and accessibility for the geometry chosen by the
        // flag computed above.
        var layout = BattleLayout.Read(source.ArenaConfiguration, mounted);
        // The writer is disposed in its own inner block so that it flushes into the stream before
        // ToArray reads the buffer at the end.
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("schema", 1);
            w.WriteNumber("field", field);
            w.WriteNumber("formation", formationIndex);
            w.WriteNumber("formation_flags", formation.Flags);
            // Always three entries, one per party row, whatever the number of fighters.
            w.WriteStartArray("party_rows");
            for (int row = 0; row < 3; row++)
                w.WriteNumberValue(formation.PartyRow(row));
            w.WriteEndArray();
            WriteEnemies(w, source);
            WriteLayout(w, layout);
            WriteEnemyAttacks(w, source, bank.CommonAttacks);

            // A Disc's initial combatants: its party, each on foot and in its own Gear if it has
            // one, and slot 10's separately modelled guest.
            var adopted = new List<(int Character, int Gear)>();
            foreach (var fighter in fighters)
            {
                // Every fighter contributes its foot kit, marked by Gear -1, even when it sits
                // mounted.
                adopted.Add((fighter.Character, -1));
                if (fighter.Gear >= 0)
                    adopted.Add((fighter.Character, fighter.Gear));
            }
            if (escort)
                adopted.Add((EscortCharacter, EscortGear));

            var basicChain = overlay.BasicChain();
            w.WriteStartArray("party_attacks");
            // Skips repeated (character, gear) pairs, so two fighters sharing a character and Gear
            // produce a single kit entry.
            var wrote = new HashSet<(int, int)>();
            foreach (var (character, gear) in adopted)
            {
                if (!wrote.Add((character, gear)))
                    continue;
                // A Gear entry reads the Gear's own record bank and a foot entry reads the
                // character's bank; WriteKit decodes them in the matching form.
                WriteKit(
                    w,
                    overlay,
                    basicChain,
                    character,
                    gear,
                    gear >= 0
                        ? bank.GearAttacks(gear)
                        : bank.CharacterAttacks(character));
            }
            w.WriteEndArray();
            // The delays are read from the same bank the kits above came from.
            WriteRecordDelays(w, bank, fighters, escort, aboveUnpack);

            // The same chain bytes that WriteKit indexed per input are also written raw here.
            w.WriteStartArray("attack_chain");
            foreach (byte entry in basicChain)
                w.WriteNumberValue(entry);
            w.WriteEndArray();

            // Patterns and cursor rows are two separate lists, written side by side under
            // deathblow_patterns.
            var (instructions, cursorRows) = overlay.DeathblowPatterns();
            w.WriteStartObject("deathblow_patterns");
            w.WriteStartArray("patterns");
            foreach (var pattern in instructions)
            {
                w.WriteStartArray();
                foreach (int instruction in pattern)
                    w.WriteNumberValue(instruction);
                w.WriteEndArray();
            }
            w.WriteEndArray();
            w.WriteStartArray("rows");
            foreach (int row in cursorRows)
                w.WriteNumberValue(row);
            w.WriteEndArray();
            w.WriteEndObject();
            WriteControls(w, overlay, disc.Executable());

            var items = bank.Items;
            // The consumable table must hold 48 items of 16 bytes, 768 bytes in all; a shorter
            // table throws before the items array is opened.
            if (items.Length < 48 * 16)
                throw new InvalidDataException("Truncated consumable table.");
            w.WriteStartArray("items");
            for (int item = 0; item < 48; item++)
            {
                w.WriteStartArray();
                // Each item row copies its 16 bytes in order, item n starting at byte n * 16.
                for (int query = 0; query < 16; query++)
                    w.WriteNumberValue(items[item * 16 + query]);
                w.WriteEndArray();
            }
            w.WriteEndArray();

            w.WriteStartObject("results");
            BattleResultTables.Write(w, BattleResultTables.Load(disc));
            // The schedule stands behind the same gate the kernel applies (FUN_80052f08).
            bool progress = (BinaryPrimitives.ReadUInt16LittleEndian(kernel.AsSpan(0x22B6)) & 0x8000) != 0;
            w.WriteBoolean("standard_progression", progress);
            // Formation flag bit 0x08 is written as silent_result, beside the guest bit 16 tested
            // earlier.
            w.WriteBoolean("silent_result", (formation.Flags & 0x08) != 0);
            w.WriteStartArray("categories");
            foreach (int category in DropCategories)
                w.WriteNumberValue(category);
            w.WriteEndArray();
            w.WriteEndObject();
            // The escort object is present only for guest formations; consumers must treat it as
            // optional.
            if (escort)
                WriteEscort(w, kernel);

            w.WriteStartObject("source");
            w.WriteNumber("enemy_set", formation.EnemySet);
            w.WriteBoolean("event_enabled", formation.EventEnabled);
            // Always true here, marking the seed as decoded from Disc data.
            w.WriteBoolean("disc", true);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // The parse copies the finished buffer into a document independent of the disposed stream.
        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>
    /// Writes each occupied formation slot in slot order, skipping empty ones, so array position
    /// does not equal formation slot; the slot number itself is written.
    /// </summary>
    private static void WriteEnemies(Utf8JsonWriter w, BattleSource source)
    {
        var formation = source.Formation;
        w.WriteStartArray("enemies");
        for (int slot = 0; slot < 8; slot++)
        {
            if (!formation.HasEnemy(slot))
                continue;
            // Checked before indexing Enemies, so a type of 8 or more throws a descriptive error
            // instead of an index failure.
            if (formation.EnemyType(slot) >= 8)
                throw new InvalidDataException(
                    $"Formation enemy {slot} names type {formation.EnemyType(slot)} of an eight-type set.");
            var enemy = source.Enemies[formation.EnemyType(slot)];
            if (formation.EnemyMounted(slot))
            {
                var gear = enemy.Gear;
                // Only mounted enemies are checked; a nonzero byte at +0x99 or +4 of the Gear
                // record stops the whole build.
                if (gear[0x99] != 0 ||
                    gear[4] != 0)
                    throw new NotSupportedException(
                        $"Enemy set {formation.EnemySet} type {enemy.Type}: the Gear record's " +
                        "armour-loss (+99h) or ammunition (+4) byte has no modelled rule.");
            }
            w.WriteStartObject();
            // Enemy slots are numbered after the three party slots, so formation slot 0 is written
            // as 3 and slot 7 as 10.
            w.WriteNumber("slot", 3 + slot);
            w.WriteNumber("type", enemy.Type);
            w.WriteNumber("row", formation.EnemyRow(slot));
            w.WriteBoolean("hidden", formation.EnemyHidden(slot));
            w.WriteBoolean("mounted", formation.EnemyMounted(slot));
            // The merged character and Gear field document is disposed right after it is copied
            // into the output.
            using (var fields = CharacterRecordLayout.Fields(enemy.Character, enemy.Gear))
            {
                w.WritePropertyName("character");
                fields.WriteTo(w);
            }

            w.WriteNumber("exp", enemy.Exp);
            w.WriteNumber("gold", enemy.Gold);
            w.WriteNumber("entity_flags", enemy.EntityFlags);
            w.WriteNumber("stop_ticks", enemy.StopTicks);
            w.WriteStartArray("status_timers");
            foreach (byte counter in enemy.StatusTimers)
                w.WriteNumberValue(counter);
            w.WriteEndArray();

            w.WriteStartArray("drops");
            // Always exactly two drops per enemy, each written with its category, item and chance.
            for (int drop = 0; drop < 2; drop++)
            {
                var (chance, item, category) = enemy.Drop(drop);
                w.WriteStartObject();
                w.WriteNumber("category", category);
                w.WriteNumber("item", item);
                w.WriteNumber("chance", chance);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Positions are planar: y is always written as 0, and x and z come straight from the layout.
    /// </summary>
    private static void WritePoint(Utf8JsonWriter w, double x, double z)
    {
        w.WriteStartObject();
        w.WriteNumber("x", x);
        w.WriteNumber("y", 0);
        w.WriteNumber("z", z);
        w.WriteEndObject();
    }

    private static void WriteLayout(Utf8JsonWriter w, BattleLayout layout)
    {
        w.WriteStartArray("positions");
        foreach (var row in layout.Positions)
        {
            w.WriteStartArray();
            foreach (var (x, z) in row)
                WritePoint(w, x, z);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray("gear_positions");
        foreach (var row in layout.GearPositions)
        {
            w.WriteStartArray();
            foreach (var (x, z) in row)
                WritePoint(w, x, z);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartArray("routes");
        foreach (var row in layout.Routes)
        {
            w.WriteStartArray();
            foreach (var route in row)
            {
                w.WriteStartArray();
                // Each route step carries its point and an animation number, 3 when the step walks
                // and 2 otherwise.
                foreach (var (x, z, walk) in route)
                {
                    w.WriteStartObject();
                    w.WritePropertyName("position");
                    WritePoint(w, x, z);
                    w.WriteNumber("animation", walk ? 3 : 2);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        w.WriteEndArray();
        // One boolean array per layout row, copied as the layout holds it.
        w.WriteStartArray("accessible");
        foreach (var appears in layout.Accessible)
        {
            w.WriteStartArray();
            foreach (bool any in appears)
                w.WriteBooleanValue(any);
            w.WriteEndArray();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Records are 0x28 bytes; integer division drops any trailing partial record, so a 100-byte
    /// table yields two entries.
    /// </summary>
    private static BattleAttackRecord.Decoded?[] DecodeAll(byte[] records, bool mounted)
    {
        int count = records.Length / 0x28;
        var decoded = new BattleAttackRecord.Decoded?[count];
        for (int index = 0; index < count; index++)
            decoded[index] = BattleAttackRecord.Decode(Record(records, index), mounted, out _);
        return decoded;
    }

    /// <summary>
    /// Slices record index out of the flat table; a caller past the last whole record gets an
    /// out-of-range exception from AsSpan.
    /// </summary>
    private static ReadOnlySpan<byte> Record(byte[] records, int index)
        => records.AsSpan(index * 0x28, 0x28);

    /// <summary>
    /// Writes two parallel arrays of equal length, the decoded records and their descriptors, with
    /// null at the same index in both whenever decoding failed.
    /// </summary>
    private static void WriteRecords(
        Utf8JsonWriter w,
        string name,
        string descriptors,
        byte[] records,
        BattleAttackRecord.Decoded?[] decoded)
    {
        w.WriteStartArray(name);
        foreach (var record in decoded)
        {
            if (record is null)
                w.WriteNullValue();
            else
                record.Write(w);
        }
        w.WriteEndArray();
        w.WriteStartArray(descriptors);
        for (int index = 0; index < decoded.Length; index++)
        {
            if (decoded[index] is null)
                w.WriteNullValue();
            else
            {
                w.WriteStartArray();
                // Descriptors are read from the raw record bytes, not from the decoded object.
                var descriptor = BattleAttackRecord.Descriptor(Record(records, index));
                foreach (byte word in descriptor)
                    w.WriteNumberValue(word);
                w.WriteEndArray();
            }
        }
        w.WriteEndArray();
    }

    private static void WriteEnemyAttacks(Utf8JsonWriter w, BattleSource source, byte[] common)
    {
        // The common table is always written in foot form, whatever the formation holds.
        var foot = DecodeAll(common, false);
        WriteRecords(w, "enemy_attacks", "enemy_attack_descriptors", common, foot);
        bool mounted = false;
        for (int slot = 0; slot < 8; slot++)
            mounted |= source.Formation.HasEnemy(slot) && source.Formation.EnemyMounted(slot);
        // The Gear-form copy of the same common table is added only when at least one present
        // enemy is mounted.
        if (mounted)
            WriteRecords(
                w,
                "enemy_gear_attacks",
                "enemy_gear_attack_descriptors",
                common,
                DecodeAll(common, true));
    }

    /// <summary>
    /// The delay byte (+0x27) of every record in the Command scratch, indexed exactly as
    /// UpdateCombatFlow's decrement: each party slot's character and Gear records, then the common
    /// table. A slot nobody sits in reads zero.
    /// </summary>
    private static void WriteRecordDelays(
        Utf8JsonWriter w,
        BattleBank bank,
        IReadOnlyList<BattleFighter> fighters,
        bool escort,
        Func<int, byte?>? above)
    {
        // 440 entries: three slots of 38 character records (0 to 113), three slots of 42 Gear
        // records (114 to 239), then 200 common records (240 to 439).
        var delays = new sbyte?[440];
        const int characterRecords = 38 * 0x28;
        const int gearRecords = 42 * 0x28;
        for (int slot = 0; slot < 3; slot++)
        {
            // Slots beyond the passed fighters take the guest when the guest flag is set, or stay
            // empty otherwise; since the guest formation seats one fighter, slots 1 and 2 become
            // character 10.
            int character = slot < fighters.Count
                ? fighters[slot].Character
                : escort ? EscortCharacter : -1;
            // An empty slot writes zero for all 80 of its entries instead of null.
            if (character < 0)
            {
                for (int record = 0; record < 38; record++)
                    delays[slot * 38 + record] = 0;
                for (int record = 0; record < 42; record++)
                    delays[114 + slot * 42 + record] = 0;
                continue;
            }
            // A slot without a Gear below the 0xff sentinel reads Gear 0's table.
            int gear = (escort && slot > 0) ? EscortGear :
                (slot < fighters.Count && fighters[slot].Gear is var g and >= 0 and < 0xff) ? g : 0;
            var characterAttacks = bank.CharacterAttacks(character);
            var gearAttacks = bank.GearAttacks(gear);
            // All 38 character and 42 Gear slots are filled even when the bank holds fewer
            // records; CopiedByte decides what the excess indices read.
            for (int record = 0; record < characterRecords / 0x28; record++)
                delays[slot * 38 + record] =
                    CopiedByte(characterAttacks, record * 0x28 + 0x27, above);
            for (int record = 0; record < gearRecords / 0x28; record++)
                delays[114 + slot * 42 + record] =
                    CopiedByte(gearAttacks, record * 0x28 + 0x27, above);
        }
        var commonAttacks = bank.CommonAttacks;
        // The common records fill indices 240 onward; a table shorter than 200 records again
        // reaches past its end through CopiedByte.
        for (int record = 0; record < 200; record++)
            delays[240 + record] = CopiedByte(commonAttacks, record * 0x28 + 0x27, above);
        w.WriteStartArray("record_delays");
        // A null delay, one that could not be resolved, is written as JSON null, keeping every
        // index in place.
        foreach (var delay in delays)
            if (delay is { } value)
                w.WriteNumberValue(value);
            else
                w.WriteNullValue();
        w.WriteEndArray();
    }

    /// <summary>
    /// Byte <paramref name="at"/> of a record bank the way UpdateCombatFlow reaches it: in bank,
    /// or past the bank through the memory above it, which starts 8 bytes after the word-aligned
    /// end of the bank.
    /// </summary>
    private static sbyte? CopiedByte(byte[] bank, int at, Func<int, byte?>? above)
    {
        // The byte is reinterpreted as signed, so 0xFF reads as -1.
        if (at < bank.Length)
            return (sbyte)bank[at];
        // Example: a 1442-byte bank rounds up to 1444, plus 8 gives 1452, so index 1479 (record
        // 36, +0x27) asks the callback for offset 27; indices 1442 to 1451 give a negative fold
        // and read null.
        int fold = at - (((bank.Length + 3) & ~3) + 8);
        // Without a callback, or when it returns null, a byte past the bank is reported as null.
        if (fold >= 0 && above?.Invoke(fold) is { } value)
            return (sbyte)value;
        return null;
    }

    /// <summary>
    /// One party member's kit as the live command menu reads it: the attack records with their
    /// descriptors, the techniques with records and animations, the Gear's special options and
    /// action list or the foot deathblows, and the inputs of the basic chain.
    /// </summary>
    private static void WriteKit(
        Utf8JsonWriter w, BattleOverlayTables overlay, byte[] chain,
        int character, int gear, byte[] records)
    {
        // Local readers for one byte and one little-endian word at an offset inside record index.
        int Byte(int index, int offset) => records[index * 0x28 + offset];
        int U16(int index, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(records.AsSpan(index * 0x28 + offset));

        bool gearForm = gear >= 0;
        // Gear kits are decoded in mounted form and foot kits in foot form, the same flag
        // DecodeAll passes to every record.
        var decoded = DecodeAll(records, gearForm);
        int records4 = decoded.Length;

        w.WriteStartObject();
        w.WriteNumber("character", character);
        w.WriteNumber("gear", gear);
        WriteRecords(w, "records", "descriptors", records, decoded);

        w.WriteStartArray("techniques");
        for (int ability = 0; ability < 16; ability++)
        {
            // Ability n maps to record 21 + n for a Gear and 22 + n on foot; records past the
            // table or undecoded are skipped, so the ability number is written explicitly.
            int slot = (gearForm ? 21 : 22) + ability;
            if (slot >= records4 || decoded[slot] is null)
                continue;
            w.WriteStartObject();
            w.WriteNumber("ability", ability);
            w.WriteNumber("record", slot);
            // A Gear technique takes its animation from byte 2 of its record, while a foot
            // technique uses its record index as the animation.
            w.WriteNumber("animation", gearForm ? Byte(slot, 2) : slot);
            w.WriteNumber("cost", Byte(slot, 0x13));
            w.WriteNumber("descriptor", U16(slot, 0));
            if (gearForm)
                // A Gear technique has no effect and no track.
                w.WriteNumber("prepare", -1);
            else
            {
                // Foot techniques look up effect and prepare in the overlay's drawing tables by
                // character and record slot.
                var (effect, prepare) = overlay.TechniqueDrawing(character, slot);
                w.WriteNumber("effect", effect);
                w.WriteNumber("prepare", prepare);
            }
            w.WriteEndObject();
        }
        w.WriteEndArray();

        if (gearForm)
        {
            // The four special options' disable masks (4, 2, 1, 0x1000) with each option's own cost.
            int[] disables = [0x0004, 0x0002, 0x0001, 0x1000];
            // Special options occupy records 37 to 40, so the array appears only when at least 41
            // records exist, and it always holds four entries, null or object.
            if (records4 >= 41)
            {
                w.WriteStartArray("special_options");
                for (int option = 0; option < 4; option++)
                {
                    int index = 37 + option;
                    bool unused = true;
                    foreach (byte b in Record(records, index))
                        unused &= b == 0;
                    if (unused)
                    {
                        // An all-zero record is an unused option.
                        w.WriteNullValue();
                        continue;
                    }
                    w.WriteStartObject();
                    w.WriteNumber("option", option);
                    w.WriteNumber("record", index);
                    w.WriteNumber("animation", Byte(index, 2));
                    w.WriteNumber("descriptor", U16(index, 0));
                    // An option's cost is the word at +0x24, the same offset that gives a Gear
                    // attack its fuel.
                    w.WriteNumber("cost", U16(index, 0x24));
                    w.WriteNumber("disable", disables[option]);
                    if (decoded[index] is null)
                    {
                        // Decoding again solely to recover the reason text the first pass
                        // discarded; the option is still written with installed false.
                        BattleAttackRecord.Decode(Record(records, index), true, out var reason);
                        w.WriteBoolean("installed", false);
                        w.WriteString("reason", reason);
                    }
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteStartArray("gear_attacks");
            // The Gear action list is always records 0 to 14, each with its byte-2 animation and
            // +0x24 fuel.
            for (int slot = 0; slot < 15; slot++)
            {
                w.WriteStartObject();
                w.WriteNumber("record", slot);
                w.WriteNumber("animation", Byte(slot, 2));
                w.WriteNumber("fuel", U16(slot, 0x24));
                w.WriteEndObject();
            }
            w.WriteEndArray();
            if (records4 >= 18)
            {
                w.WriteStartArray("gear_foot_animations");
                // Records 15 to 17 of a Gear bank give the three foot animations, written only
                // when the bank reaches record 17.
                for (int slot = 15; slot < 18; slot++)
                    w.WriteNumberValue(Byte(slot, 2));
                w.WriteEndArray();
            }
        }
        else
        {
            w.WriteStartArray("foot_deathblows");
            // Foot deathblow rows 0 to 6 use records 7 to 13, with record number and animation
            // both equal to 7 + row.
            for (int index = 0; index < 7; index++)
            {
                w.WriteStartObject();
                w.WriteNumber("row", index);
                w.WriteNumber("record", 7 + index);
                w.WriteNumber("animation", 7 + index);
                w.WriteNumber("combo_cost", Byte(7 + index, 0x17));
                // Installed only when the record exists and decoded, so a short bank reports
                // false.
                w.WriteBoolean("installed", 7 + index < records4 && decoded[7 + index] is not null);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        w.WriteStartArray("inputs");
        for (int input = 0; input < 8; input++)
        {
            w.WriteStartArray();
            for (int voice = 0; voice < 3; voice++)
            {
                // The chain holds 8 inputs of 3 voices, 24 bytes; the foot form reads entry - 1 as
                // its record, so entry 1 means record 0.
                int entry = chain[input * 3 + voice];
                w.WriteStartObject();
                w.WriteNumber("record", gearForm ? voice : entry - 1);
                w.WriteNumber("animation", gearForm ? Byte(voice, 2) : entry - 1);
                // On foot voice v costs v + 1 action points; a Gear writes -1 for input 0 and 0
                // for every other input.
                w.WriteNumber("action_points", gearForm ? (input == 0 ? -1 : 0) : voice + 1);
                w.WriteNumber("fuel", gearForm ? U16(voice, 0x24) : 0);
                // A Gear always writes next_chain 0 and relocate false, and a foot kit always
                // writes fuel 0 and relocate true.
                w.WriteNumber("next_chain", gearForm ? 0 : entry);
                w.WriteBoolean("relocate", !gearForm);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>The menu loadouts, the menu routes and the marker colours.</summary>
    private static void WriteControls(Utf8JsonWriter w, BattleOverlayTables overlay, byte[] executable)
    {
        w.WriteStartObject("controls");
        w.WriteStartArray("loadouts");
        // Loadouts cover members 0 to 10, one array of routines per member.
        for (int member = 0; member < 11; member++)
        {
            w.WriteStartArray();
            foreach (var routine in overlay.Loadouts(member))
            {
                w.WriteStartArray();
                foreach (int gear in routine)
                    w.WriteNumberValue(gear);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteStartObject("routes");
        // Each state key holds four outcomes; every outcome alternates a target state that is
        // itself a route key with a flag value, written flat as it stands.
        foreach (var (state, outcomes) in MenuRoutes)
        {
            // State numbers become property names in invariant culture, so locale never changes
            // the keys.
            w.WriteStartArray(state.ToString(CultureInfo.InvariantCulture));
            foreach (var outcome in outcomes)
            {
                w.WriteStartArray();
                foreach (int flag in outcome)
                    w.WriteNumberValue(flag);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        w.WriteEndObject();

        // DAT_800523f0: rows scaled as the overlay does ((q4.12 + 4096) >> 6, + 0x80, clamp 0xff).
        int executableOffset = BramezoExecutable.FileOffset(executable, 0x800523F0);
        w.WriteStartArray("marker_colors");
        for (int state = 0; state < 64; state++)
        {
            // Rows are 256 bytes apart (64 entries of 4 bytes) and only the first signed 16-bit
            // value of each row is read.
            int at = executableOffset + state * 64 * 4;
            int r = (BinaryPrimitives.ReadInt16LittleEndian(executable.AsSpan(at)) + 4096) >> 6;
            // Example: a value of 0 gives 4096 >> 6 = 64, plus 0x80 = 192; 4096 gives 128 + 0x80 =
            // 256, clamped to 255; -4096 gives 0 + 0x80 = 128.
            w.WriteNumberValue(Math.Min(0xff, r + 0x80));
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// The overlay-owned guest: the Falcon Gear record's fields from the kernel, with the guest's
    /// own 100/100 hp, hit 20 and evade 15, its enabled commands and no attack level.
    /// </summary>
    private static void WriteEscort(Utf8JsonWriter w, byte[] kernel)
    {
        w.WriteStartObject("escort");
        // The guest is written as occupying party slots 1 and 2, matching the slots
        // WriteRecordDelays gives to character 10.
        w.WriteStartArray("slots");
        w.WriteNumberValue(1);
        w.WriteNumberValue(2);
        w.WriteEndArray();
        w.WriteNumber("character", EscortCharacter);
        w.WriteNumber("gear", EscortGear);
        // The Falcon form's record in the kernel file.
        const int falconAt = 5212;
        // The same 164 kernel bytes are passed as both character and Gear record, so only the
        // gear_ prefixed properties are kept below.
        using (var falcon = CharacterRecordLayout.Fields(
            kernel.AsSpan(falconAt, 164),
            kernel.AsSpan(falconAt, 164)))
        {
            w.WriteStartObject("gear_record");
            foreach (var property in falcon.RootElement.EnumerateObject())
                if (property.Name.StartsWith("gear_", StringComparison.Ordinal))
                    property.WriteTo(w);
            w.WriteEndObject();
        }
        // Fixed guest values written as constants, not read from Disc data.
        w.WriteStartObject("record");
        w.WriteNumber("hp", 100);
        w.WriteNumber("max_hp", 100);
        w.WriteNumber("hit", 20);
        w.WriteNumber("evade", 15);
        w.WriteNumber("commands_enabled", 0x1fbf);
        w.WriteNumber("max_attack_level", 0);
        w.WriteEndObject();
        w.WriteEndObject();
    }
}
