/*
 * Parses the battle result progression resource and writes it out as JSON. Load unpacks the first
 * piece of directory 18, file 0. Write reads that data as 11 per-character records of 0x110 bytes,
 * followed by 200 32-bit level thresholds. It emits growth, threshold, AP and unlock sections in
 * that order, and each unlock profile ends with WriteRoutines' fixed flags.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Bramezo.Disc;

public static class BattleResultTables
{
    public const int Directory = 18;
    public static byte[] Load(BramezoDisc disc) =>
        BramezoDisc.Unpack(ResourceContainer.Split(disc.DirectoryFile(Directory, 0), 1, 255, true)[0]);
    public static void WriteRoutines(Utf8JsonWriter w, int character)
    {
        // The flags depend only on the index. For example, character 7 gets only secondary and
        // derived_ether plus scaled_gear 7, character 10 gets only primary, and character 9 lacks
        // derived_ether.
        w.WriteStartObject();
        w.WriteBoolean("primary", character is not 7 and not 8);
        w.WriteBoolean("secondary", character != 10);
        w.WriteBoolean("derived_physical", character < 7 || character == 9);
        w.WriteBoolean("derived_ether", character < 8);
        w.WriteBoolean("gear_deathblow_levels", character == 8);
        w.WriteNumber("scaled_gear", character == 7 ? 7 : -1);
        w.WriteEndObject();
    }
    public static void Write(Utf8JsonWriter w, byte[] resource)
    {
        static int U16(byte[] data, int at) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
        // 0xECC is where the threshold table ends (0xBAC + 200 * 4). That is the furthest offset
        // Write reads, so this one check covers every later index.
        if (resource.Length < 0xECC) throw new InvalidDataException("Truncated Result progression table.");
        (string name, int offset)[] rules =
        {
            ("max_hp",0xB8),("attack",0xBC),("defence",0xBE),("hit",0xC0),("evade",0xC2),
            ("ether",0xC4),("ether_defence",0xC6),("max_ep",0xC8),
        };
        w.WriteStartObject("growth_profiles");
        for (int character = 0; character < 11; character++)
        {
            w.WriteStartObject(character.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach ((string name, int offset) in rules)
            {
                // For example, character 2's attack pair starts at 2 * 0x110 + 0xBC = 0x2DC.
                // max_hp holds two 16-bit values at 0xB8 and 0xBA, while every other stat holds
                // two bytes.
                int at = character * 0x110 + offset;
                bool wide = name == "max_hp";
                w.WriteNumber(name + "_below", wide ? U16(resource, at) : resource[at]);
                w.WriteNumber(name + "_above", wide ? U16(resource, at + 2) : resource[at + 1]);
            }
            w.WriteEndObject();
        }
        w.WriteEndObject();
        w.WriteStartObject("thresholds");
        for (int level = 0; level < 200; level++)
            w.WriteNumber(level.ToString(System.Globalization.CultureInfo.InvariantCulture), BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(0xBAC + level * 4)));
        w.WriteEndObject();
        w.WriteStartObject("ap_thresholds");
        for (int character=0;character<11;character++)
        {
            w.WriteStartArray(character.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Three bytes come from record offsets 0xCC to 0xCE, and the constant 50 is appended
            // as a fourth entry for every character.
            for (int i=0;i<3;i++) w.WriteNumberValue(resource[character*0x110+0xCC+i]);
            w.WriteNumberValue(50);
            w.WriteEndArray();
        }
        w.WriteEndObject();
        w.WriteStartObject("unlock_profiles");
        for (int character = 0; character < 11; character++)
        {
            int baseAt = character * 0x110;
            w.WriteStartObject(character.ToString(System.Globalization.CultureInfo.InvariantCulture));
            w.WriteStartArray("primary");
            for (int group = 0; group < 13; group++)
            {
                w.WriteStartArray();
                // Thirteen groups of seven 16-bit values fill record bytes 0 to 0xB5, just below
                // the growth pairs.
                for (int rule = 0; rule < 7; rule++) w.WriteNumberValue(U16(resource, baseAt + group * 14 + rule * 2));
                w.WriteEndArray();
            }
            w.WriteEndArray();
            void Bytes(string name, int from, int to)
            {
                w.WriteStartArray(name);
                for (int offset = from; offset < to; offset++) w.WriteNumberValue(resource[baseAt + offset]);
                w.WriteEndArray();
            }
            // The ranges are half-open, so levels holds 13 bytes, secondary 12, derived_physical 9
            // and derived_ether 13.
            Bytes("levels",0x100,0x10D);
            Bytes("secondary",0xF0,0xFC);
            Bytes("derived_physical",0xD0,0xD9);
            Bytes("derived_ether",0xE0,0xED);
            w.WritePropertyName("routines");
            WriteRoutines(w, character);
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }
}
