using System;
using System.Buffers.Binary;
using System.Text.Json;

namespace Bramezo;

/// <summary>
/// Maps folded name bytes to text-table codes and back. Each table entry
/// is a (lead, trail) byte pair; bytes below the lead threshold stand
/// alone with lead 0.
/// </summary>
public sealed class BramezoNameCodes
{
    public const int Entries = 324, SlotBytes = 20;
    private byte[] _table; private int _lead;
    public BramezoNameCodes(byte[] table, int lead)
    { _table = table; _lead = lead; }
    private (byte Lead, byte Trail) Entry(int code) =>
        (_table[code * 2], _table[code * 2 + 1]);

    /// <summary>Folded name bytes to little-endian 16-bit codes, at most
    /// ten glyphs from up to 20 bytes; a pair missing from the table
    /// writes the end sentinel 0x8000 and stops.</summary>
    public void ToCodes(ReadOnlySpan<byte> bytes, Span<byte> codes)
    {
        codes[..SlotBytes].Clear();
        // A byte below the lead threshold is one glyph with lead 0. Any other byte pairs with the
        // next byte, or with 0 when it is the twentieth. For example, with lead 0x80, bytes 41 90
        // 12 00 give the pairs (0,41) and (90,12), which yields two codes.
        for (int r = 0, w = 0; r < SlotBytes && bytes[r] != 0 && w < 10; w++)
        {
            (byte a, byte b) = bytes[r] < _lead
                ? ((byte)0, bytes[r]) : (bytes[r], r + 1 < SlotBytes ? bytes[r + 1] : (byte)0);
            r += a == 0 ? 1 : 2;
            int e = 0;
            while (e < Entries && (Entry(e) != (a, b))) e++;
            if (e == Entries)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(codes[(w * 2)..], (ushort)0x8000);
                return;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(codes[(w * 2)..], (ushort)e);
        }
    }
    /// <summary>Codes back to folded name bytes: each code expands to its
    /// table pair, a zero lead writing only the trail byte; a zero code
    /// stops.</summary>
    public void ToBytes(ReadOnlySpan<byte> codes, Span<byte> bytes)
    {
        bytes[..SlotBytes].Clear();
        int w = 0;
        for (int r = 0; r < 10; r++)
        {
            int code = BinaryPrimitives.ReadUInt16LittleEndian(codes[(r * 2)..]);
            // Code 0, the 0x8000 sentinel and anything past the table all stop decoding.
            if (code == 0 || code >= Entries) break;
            (byte a, byte b) = Entry(code);
            if (a != 0 && w < SlotBytes) bytes[w++] = a;
            if (w < SlotBytes) bytes[w++] = b;
        }
    }
    public byte[] EncodeDialogueName(string name)
    {
        Span<byte> folded = stackalloc byte[SlotBytes];
        BramezoSaveRecord.EncodeName(name, folded);
        // The slot is one byte over SlotBytes, and ToBytes writes at most 20 bytes, so the last
        // byte is always zero.
        var slot = new byte[SlotBytes + 1];
        ToBytes(folded, slot);
        return slot;
    }
}
/// <summary>Names the player has entered, one per slot, falling back to
/// installed or kernel names.</summary>
public sealed class NameTable
{
    public const int Slots = 31;
    private readonly string?[] _entered = new string?[Slots];
    public string? Entered(int slot) => _entered[slot];

    public string Resolve(int slot, string installed) => _entered[slot] ?? installed;

    /// <summary>The entered name, else the kernel name for the slot, else
    /// CHAR+slot.</summary>
    public string ResolveCharacter(int slot, string[] kernelNames)
    {
        // The uint cast sends negative slots to the fallbacks. For example, slot 7 with no names
        // gives CHAR7.
        if ((uint)slot < Slots && _entered[slot] is { Length: > 0 } s) return s;
        return (uint)slot < kernelNames.Length && !string.IsNullOrEmpty(kernelNames[slot])
            ? kernelNames[slot] : $"CHAR{slot}";
    }

    public void Enter(int slot, string name)
    {
        if ((uint)slot >= Slots) throw new ArgumentOutOfRangeException(nameof(slot));
        int length = name.Length;
        if (length < 1 || length > 10)
            throw new ArgumentException(
                "An original name slot holds one to ten glyphs.", nameof(name));
        _entered[slot] = name;
    }

    // Unnamed slots write null.
    public void WriteSave(Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        foreach (var entry in _entered)
        {
            if (entry is null) writer.WriteNullValue();
            else writer.WriteStringValue(entry);
        }
        writer.WriteEndArray();
    }

    public void ReadSave(JsonElement source)
    {
        // The count is checked first. A later bad entry throws from GetString or Enter, with
        // earlier slots already replaced.
        if (source.GetArrayLength() != Slots)
            throw new ArgumentException("A save has the wrong name slot count.");
        var slot = 0;
        foreach (var item in source.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Null) _entered[slot] = null;
            else Enter(slot, item.GetString()!);
            slot++;
        }
    }
}
public sealed class RotatingPictureSlots
{
    public int Column, Row;
    public (int X, int Y) Take(int width)
    {
        // The short casts keep 16-bit wraparound. A picture that would pass column 64 starts a new
        // row, and rows cycle from 0 to 2. For example, Column 60 and width 8 wraps, returns X
        // 768, and leaves Column at 8.
        if ((short)(Column + width) > 64)
        {
            Column = 0;
            Row = (short)(Row + 1);
            if (Row >= 3) Row = 0;
        }
        // X is 768 plus the column. Y is 320, 384 or 448 for rows 0 to 2.
        var slot = ((short)(Column + 768), (short)((Row << 6) + 320));
        Column = (short)(Column + width);
        return ((int)slot.Item1, (int)slot.Item2);
    }
}
