using System.Text.Json;

namespace Bramezo.Field;

/// <summary>
/// The resume fields of one original memory-card save.
/// </summary>
public sealed class SaveRecordResume
{
    /// <summary>The saved Lead/controlled field number.</summary>
    public int Field = -1;
    /// <summary>The saved camera word's page and index.</summary>
    public int Camera;
    /// <summary>The absolute module entry used by the original script actor.</summary>
    public int Entry = -1;
    /// <summary>The original reference-counted music request word.</summary>
    public int Music;
    /// <summary>The four-byte opaque position slot verbatim.</summary>
    public int Position;

    /// <summary>Stores the module-local entry and current music request.</summary>
    public void StoreLeaving(int variable2, int music)
    {
        // Keeps the low 16 bits, so 0x12345 stores 0x2345 and -1 stores 65535, never the -1
        // default.
        Entry = variable2 & 0xFFFF;
        Music = music & 0xFFFF;
    }

    /// <summary>Writes the full resume record to an adapter-owned save slot.</summary>
    public void WriteSave(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("field", Field);
        writer.WriteNumber("camera", Camera);
        writer.WriteNumber("entry", Entry);
        writer.WriteNumber("music", Music);
        writer.WriteNumber("position", Position);
        writer.WriteEndObject();
    }

    /// <summary>Restores a resume record from an adapter-owned slot.</summary>
    public void ReadSave(JsonElement source)
    {
        // These four keys are required, and a missing key or a non-Int32 value throws before
        // validation.
        Field = source.GetProperty("field").GetInt32();
        Camera = source.GetProperty("camera").GetInt32();
        Entry = source.GetProperty("entry").GetInt32();
        Music = source.GetProperty("music").GetInt32();
        Position = source.TryGetProperty("position", out var position) ? position.GetInt32() : 0;
        // The fields are already overwritten when this throws. Field, Entry and Music allow -1 to
        // 65535, and Camera's uint cast rejects any negative value.
        if (Field < -1 || Field > 65535
            || Entry < -1 || Entry > 65535 || (uint)Camera > 65535 || Music < -1 || Music > 65535)
        { throw new ArgumentException("A save has invalid resume words."); }
    }
}
