/*
 * Decodes 31 fixed 20-byte name slots into strings. Each slot holds up to ten two-byte units whose
 * low byte is a glyph code that Name maps to a character.
 */
using System.Buffers.Binary;
using System.Text;

namespace Bramezo.Disc;

public static class BramezoNames
{
    public const int Slots = 31;
    public const int SlotBytes = 20;

    public static string[] Load(BramezoDisc disc) => Decode(disc.DirectoryFile(16, 1));

    public static string[] Decode(byte[] kernel)
    {
        // Needs 31 * 20 = 620 bytes; any bytes past the last slot are ignored.
        if (kernel.Length < 31 * SlotBytes) throw new InvalidDataException("Truncated name slots.");
        var names = new string[Slots];
        for (int i = 0; i < Slots; i++) names[i] = Name(kernel.AsSpan(i * SlotBytes, SlotBytes));
        return names;
    }

    public static string Name(ReadOnlySpan<byte> raw)
    {
        var text = new StringBuilder();
        // Only whole two-byte units are read, so an odd trailing byte is skipped; a code of 0 or
        // 15 ends the name early.
        for (int j = 0; j + 1 < raw.Length; j += 2)
        {
            int code = raw[j];
            if (code is 0 or 15) break;
            // Only one-byte glyphs are mapped, so a nonzero high byte throws.
            if (raw[j + 1] != 0) throw new InvalidDataException($"Two-byte name glyph {raw[j + 1]:x2}{code:x2} is not decoded.");
            // For example, the units 22 00 3d 00 decode to "Ca".
            text.Append(code switch
            {
                // Digits from 0x10, '-' at 0x1a, uppercase from 0x20, '[' ']' '='
                // at 0x3a-0x3c and lowercase from 0x3d; other codes go to private use.
                >= 0x10 and <= 0x19 => (char)(code - 0x10 + '0'),
                0x1a => '-',
                >= 0x20 and <= 0x39 => (char)(code - 0x20 + 'A'),
                0x3a => '[',
                0x3b => ']',
                0x3c => '=',
                >= 0x3d and <= 0x56 => (char)(code - 0x3d + 'a'),
                0xc3 => ' ',
                _ => (char)(0xe000 + code),
            });
        }
        return text.ToString();
    }
}
