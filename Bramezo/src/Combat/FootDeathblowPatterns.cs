/*
 * Holds thirteen Deathblow input patterns, each up to seven byte codes long and each paired with a
 * row number. The tables are loaded and checked from JSON by Import. Inputs turns a row into its
 * code sequence, and Row turns a code sequence back into a row, but only if that row's bit is set
 * in a learned mask.
 */
using System;
using System.Text.Json;

namespace Bramezo.Combat;

/// <summary>
/// The original Foot Deathblow pattern and row tables.
/// </summary>
public sealed class FootDeathblowPatterns
{
    public const int Count = 13, Width = 7;
    /// <summary>
    /// Flattened table in which pattern i fills bytes i*Width through i*Width+6, padded with 0xff
    /// after its last input.
    /// </summary>
    private readonly byte[] _patterns = new byte[Count * Width];
    /// <summary>
    /// Import makes these thirteen values distinct and below Count, so each row belongs to exactly
    /// one pattern.
    /// </summary>
    private readonly byte[] _rows = new byte[Count];

    /// <summary>
    /// Imports the validated dense dumper representation of the original
    /// eight-bit pattern rows.
    /// </summary>
    public static FootDeathblowPatterns Import(JsonElement source)
    {
        FootDeathblowPatterns result = new();
        JsonElement patterns = source.GetProperty("patterns");
        JsonElement rows = source.GetProperty("rows");
        if(patterns.GetArrayLength() != Count || rows.GetArrayLength() != Count)
            throw new ArgumentException("Invalid original Deathblow pattern table.");
        // used is a bitmask of the rows assigned so far, which lets duplicate rows be rejected.
        for(int i = 0, used = 0; i < Count; i++)
        {
            JsonElement pattern = patterns[i];
            if(pattern.GetArrayLength() != Width)
                throw new ArgumentException("Invalid original Deathblow pattern width.");
            bool end = false; int length = 0;
            for(int j = 0; j < Width; j++)
            {
                byte code = pattern[j].GetByte();
                result._patterns[i * Width + j] = code;
                if(code == 0xff) end = true;
                else
                {
                    // Any real code after a 0xff fails, so the padding can only trail. For
                    // example, [2,3,0,ff,ff,ff,ff] is accepted with length 3.
                    if(end || code != 0 && code != 2 && code != 3)
                        throw new ArgumentException("Invalid original Deathblow input code.");
                    length++;
                }
            }
            if(length == 0) throw new ArgumentException("An original Deathblow pattern has no inputs.");
            int row = rows[i].GetByte();
            if(row >= Count || (used & (1 << row)) != 0)
                throw new ArgumentException("Invalid original Deathblow row table.");
            used |= 1 << row;
            result._rows[i] = (byte)row;
        }
        return result;
    }

    /// <summary>
    /// Maps costs 1, 2 and 3 to the three codes that Import accepts.
    /// </summary>
    public static byte InputCode(int cost) => cost switch
    {
        1 => 2,
        2 => 3,
        3 => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(cost))
    };

    /// <summary>
    /// Returns 0 for a row that no pattern has. codes must have room for up to Width bytes.
    /// </summary>
    public int Inputs(int row, Span<byte> codes)
    {
        for(int i = 0; i < Count; i++) if(_rows[i] == row)
        {
            int length = 0;
            for(int j = 0; j < Width && _patterns[i * Width + j] != 0xff; j++) codes[length++] = _patterns[i * Width + j];
            return length;
        }
        return 0;
    }

    public int Row(ReadOnlySpan<byte> codes, int learned)
    {
        if(codes.Length > Width || codes.Length == 0) return -1;
        for(int i = 0; i < Count; i++)
        {
            Span<byte> pattern = _patterns.AsSpan(i * Width, Width);
            bool match = true;
            for(int j = 0; j < Width && match; j++)
                match = pattern[j] == (j >= codes.Length ? 0xff : codes[j]);
            if(match)
            {
                int row = _rows[i];
                // The mask is 0x8000 >> row, so row 0 tests bit 15 and row 12 tests bit 3.
                return (learned & 0x8000 >> row) == 0 ? -1 : row;
            }
        }
        return -1;
    }
}
