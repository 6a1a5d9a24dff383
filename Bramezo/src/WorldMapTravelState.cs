/*
 * Holds the world-map travel words as plain public fields and decodes Flags into a Yggdrasil type,
 * an arrive-at-saved-position bit and an aboard bit. Those are mapped to numeric travel modes.
 * WriteSave and ReadSave share one JSON layout: a 4-word yggdrasil array; flags; minimap and
 * resume only when nonzero; saved, gear_copy and vacant_in_gear only when some word is nonzero; a
 * 4-word thames array; and a 6-word drift array. Two legacy readers fill subsets of the fields
 * from older register arrays and leave the other fields unchanged.
 */
using System;
using System.Text.Json;

namespace Bramezo;

/// <summary>Script-owned world-map travel words, saved with the rest of the game state.</summary>
public sealed class WorldMapTravelState
{
    public ushort Resume;
    /// <summary>
    /// These lengths must match the array lengths that ReadSave checks through Words.
    /// </summary>
    public readonly ushort[] Saved = new ushort[6];
    public readonly ushort[] GearCopy = new ushort[3];
    public readonly ushort[] VacantInGear = new ushort[3];
    /// <summary>The current Yggdrasil coordinates and heading; Flags holds its type code and aboard flag.</summary>
    public ushort YggdrasilX, YggdrasilY, YggdrasilZ, YggdrasilHeading, Flags;
    public ushort ThamesX, ThamesZ, ThamesRoute;
    public ushort ThamesPlaced;
    public ushort DriftLowX, DriftX, DriftLowZ, DriftZ, DriftPlaced, DriftScriptMark;
    /// <summary>The party's navigation toggle. Nonzero hides the small map.</summary>
    public ushort Minimap;

    public bool MinimapHidden => Minimap != 0;

    public void ToggleMinimap(int pressed)
    {
        // Bit 0x100 of pressed flips Minimap between 0 and 1, provided no other bit of Minimap is
        // set.
        if ((pressed & 0x100) != 0) Minimap ^= 1;
    }

    /// <summary>
    /// The low 13 bits hold the type, 0x2000 marks arrival at the saved position, and 0x4000 marks
    /// being aboard. For example, Flags 0x4002 gives type 2, aboard, and travel mode 5.
    /// </summary>
    public int YggdrasilType => Flags & 0x1fff;
    public bool ArrivesAtSavedPosition => (Flags & 0x2000) != 0;
    public bool Aboard => (Flags & 0x4000) != 0;
    /// <summary>Returns 0 when aboard with a stored type outside 1-4; otherwise the usual travel mode.</summary>
    public int EntryTravelMode(bool mounted) =>
        Aboard && YggdrasilType is < 1 or > 4 ? 0 : TravelMode(mounted);
    /// <summary>Throws when Yggdrasil's stored type names no form.</summary>
    public int TravelMode(bool mounted)
    {
        // When not aboard, the result is 2 if mounted and 1 otherwise; when aboard, mounted is
        // ignored.
        if (!Aboard) return mounted ? 2 : 1;
        return YggdrasilType switch
        {
            1 => 4,
            2 => 5,
            3 or 4 => 7,
            _ => throw new InvalidOperationException($"Travel flags {Flags:x4} name no Yggdrasil form.")
        };
    }

    internal void WriteSave(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteStartArray("yggdrasil");
        writer.WriteNumberValue(YggdrasilX); writer.WriteNumberValue(YggdrasilY);
        writer.WriteNumberValue(YggdrasilZ); writer.WriteNumberValue(YggdrasilHeading);
        writer.WriteEndArray();
        writer.WriteNumber("flags", Flags);
        // Zero minimap and resume values are omitted, and ReadSave restores a missing key as 0.
        if (Minimap != 0) writer.WriteNumber("minimap", Minimap);
        if (Resume != 0) writer.WriteNumber("resume", Resume);
        // Each optional array is written in full when any of its words is nonzero; ReadSave clears
        // the array when the key is absent.
        if (Array.Exists(Saved, static word => word != 0))
        {
            writer.WriteStartArray("saved");
            foreach (ushort word in Saved) writer.WriteNumberValue(word);
            writer.WriteEndArray();
        }
        if (Array.Exists(GearCopy, static word => word != 0))
        {
            writer.WriteStartArray("gear_copy");
            foreach (ushort word in GearCopy) writer.WriteNumberValue(word);
            writer.WriteEndArray();
        }
        if (Array.Exists(VacantInGear, static word => word != 0))
        {
            writer.WriteStartArray("vacant_in_gear");
            foreach (ushort word in VacantInGear) writer.WriteNumberValue(word);
            writer.WriteEndArray();
        }
        writer.WriteStartArray("thames");
        writer.WriteNumberValue(ThamesX); writer.WriteNumberValue(ThamesZ);
        writer.WriteNumberValue(ThamesRoute); writer.WriteNumberValue(ThamesPlaced);
        writer.WriteEndArray();
        writer.WriteStartArray("drift");
        writer.WriteNumberValue(DriftLowX); writer.WriteNumberValue(DriftX);
        writer.WriteNumberValue(DriftLowZ); writer.WriteNumberValue(DriftZ);
        writer.WriteNumberValue(DriftPlaced); writer.WriteNumberValue(DriftScriptMark);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// The property must exist and hold exactly words.Length items, which are copied in order; a
    /// wrong count throws ArgumentException.
    /// </summary>
    static void Words(JsonElement source, string name, Span<ushort> words)
    {
        JsonElement json = source.GetProperty(name);
        if (json.GetArrayLength() != words.Length)
            throw new ArgumentException("A save has the wrong world-map " + name + " word count.");
        int index = 0;
        foreach (JsonElement item in json.EnumerateArray()) words[index++] = item.GetUInt16();
    }

    internal void ReadSave(JsonElement source)
    {
        // One 6-word buffer is reused: the [..4] slices take the 4-word yggdrasil and thames
        // arrays, and drift uses all six.
        Span<ushort> words = stackalloc ushort[6];
        Words(source, "yggdrasil", words[..4]);
        YggdrasilX = words[0]; YggdrasilY = words[1]; YggdrasilZ = words[2];
        YggdrasilHeading = words[3]; Flags = source.GetProperty("flags").GetUInt16();
        // Missing optional keys read as 0 and overwrite any earlier value.
        Minimap = source.TryGetProperty("minimap", out JsonElement minimap) ? minimap.GetUInt16() : (ushort)0;
        Resume = source.TryGetProperty("resume", out JsonElement resume) ? resume.GetUInt16() : (ushort)0;
        if (source.TryGetProperty("saved", out _)) Words(source, "saved", Saved); else Array.Clear(Saved);
        if (source.TryGetProperty("gear_copy", out _)) Words(source, "gear_copy", GearCopy); else Array.Clear(GearCopy);
        if (source.TryGetProperty("vacant_in_gear", out _)) Words(source, "vacant_in_gear", VacantInGear); else Array.Clear(VacantInGear);
        Words(source, "thames", words[..4]);
        ThamesX = words[0]; ThamesZ = words[1]; ThamesRoute = words[2]; ThamesPlaced = words[3];
        Words(source, "drift", words);
        DriftLowX = words[0]; DriftX = words[1]; DriftLowZ = words[2]; DriftZ = words[3];
        DriftPlaced = words[4]; DriftScriptMark = words[5];
    }

    internal void ReadLegacyScriptRegisters(JsonElement registers)
    {
        // The legacy layout is X, Y, Z, heading and flags; the marker, drift and optional words
        // are left unchanged.
        if (registers.GetArrayLength() != 5)
            throw new ArgumentException("A save has the wrong script register count.");
        Span<ushort> words = stackalloc ushort[5];
        int index = 0;
        foreach (JsonElement item in registers.EnumerateArray()) words[index++] = item.GetUInt16();
        YggdrasilX = words[0]; YggdrasilY = words[1]; YggdrasilZ = words[2];
        YggdrasilHeading = words[3]; Flags = words[4];
    }

    internal void ReadLegacyMarkerRegisters(JsonElement markers)
    {
        // The legacy marker layout omits DriftLowX, ThamesRoute and ThamesPlaced, so those keep
        // their current values.
        if (markers.GetArrayLength() != 7)
            throw new ArgumentException("A save has the wrong marker register count.");
        Span<ushort> words = stackalloc ushort[7];
        int index = 0;
        foreach (JsonElement item in markers.EnumerateArray()) words[index++] = item.GetUInt16();
        ThamesX = words[0]; ThamesZ = words[1]; DriftX = words[2];
        DriftLowZ = words[3]; DriftZ = words[4]; DriftPlaced = words[5];
        DriftScriptMark = words[6];
    }
}
