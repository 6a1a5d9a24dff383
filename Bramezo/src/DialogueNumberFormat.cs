/*
 * Renders numbers as disc dialogue glyphs and splices rendered text into dialogue at control
 * positions counted in Unicode scalar values. Format maps each decimal digit through a ten-glyph
 * table, optionally behind a sign glyph. Compose inserts each payload and records how many runes
 * all earlier inserts have added, so callers can move later positions.
 */
using System.Globalization;
using System.Text;

namespace Bramezo;

/// <summary>Formats and composes the number controls in original disc text.</summary>
public static class DialogueNumberFormat
{
    /// <summary>Converts one 32-bit value to original dialogue glyphs.</summary>
    public static string Format(long word, string digits, string? minus, string? plus)
    {
        // Sign glyphs come as a pair: both null gives an unsigned rendering, and both set gives a
        // sign glyph on every number.
        if (digits.Length != 10 || (minus is null) != (plus is null))
            throw new ArgumentException("Invalid original number glyphs.");
        // The engine's ordering comparison is signed; its subtraction is not.
        uint magnitude = unchecked((uint)word);
        var text = new StringBuilder();
        if (minus is not null)
        {
            // Only the low 32 bits count: word 0xFFFFFFFF reads as -1, so with sign glyphs it
            // renders as minus then the glyph for 1, and without them as 4294967295.
            bool negative = unchecked((int)magnitude) < 0;
            text.Append(negative ? minus : plus);
            // Unsigned negation keeps int.MinValue working: 0u - 0x80000000 stays 0x80000000,
            // which prints as 2147483648.
            if (negative) magnitude = unchecked(0u - magnitude);
        }
        string unsigned = magnitude.ToString(CultureInfo.InvariantCulture);
        // Each invariant-culture digit indexes the table by its distance from '0'.
        foreach (char digit in unsigned) text.Append(digits[digit - '0']);
        return text.ToString();
    }

    /// <summary>Inserts payload text after each control and returns text shifts.</summary>
    public static string Compose(
        string text,
        ReadOnlySpan<int> offsets,
        ReadOnlySpan<string> inserted,
        out int[] shifts)
    {
        if (offsets.Length != inserted.Length)
            throw new ArgumentException("Every number control needs its text.");
        // Offsets count runes, not UTF-16 chars, so a surrogate pair is one position.
        var runes = new List<Rune>();
        foreach (Rune rune in text.EnumerateRunes()) runes.Add(rune);
        var output = new StringBuilder();
        int from = 0;
        // shifts[0] is 0 and shifts[i+1] totals the runes of inserts 0..i; inserts "12" and "5"
        // give {0, 2, 3}.
        shifts = new int[offsets.Length + 1];
        for (int i = 0; i < offsets.Length; i++)
        {
            // Offsets must not decrease and may equal the rune count; equal offsets insert back to
            // back, and the count itself appends at the end.
            if (offsets[i] < from || offsets[i] > runes.Count)
                throw new ArgumentException("A dialogue number control lies outside its text.");
            while (from < offsets[i]) output.Append(runes[from++].ToString());
            int inserted_runes = 0;
            foreach (var _ in inserted[i].EnumerateRunes()) inserted_runes++;
            output.Append(inserted[i]);
            shifts[i + 1] = shifts[i] + inserted_runes;
        }
        while (from < runes.Count) output.Append(runes[from++].ToString());
        return output.ToString();
    }
}
