/*
 * Decodes and encodes the game's message blocks. Each block holds a little-endian count word
 * storing the message count minus one, a table of 16-bit text offsets, an optional table of
 * width/height byte pairs and zero-terminated texts made of font codes and 0x0f control sequences.
 * Character and Encode map single font codes to characters and back, and carry two-byte wide codes
 * in the U+F0000 private-use plane. Decode turns one text into a string plus positioned tokens;
 * the Plain, Messages and Message entry points find each text through Count and the offset table
 * before calling it. Replace decodes each original, appends replacement texts past the block,
 * repoints their offsets and resizes their windows from GlyphCells measurements.
 */
namespace Bramezo.Disc;

using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using CalnoDex.Install;

/// <summary>A decoded message: its text, control tokens, auto-close ticks and window size.</summary>
public sealed record TextMessage(
    string Text,
    IReadOnlyList<TextToken> Tokens,
    int AutoCloseTicks,
    int? Width = null,
    int? Height = null);

/// <summary>The message containers' text codec.</summary>
public static class BramezoText
{
    /// <summary>The first byte value that leads a two-byte wide character.</summary>
    public const int WideLead = 0xfe;

    /// <summary>The private-use plane that wide characters map to.</summary>
    public const int WidePlane = 0xf0000;

    /// <summary>A font code's printed character; pixels come from the font table. Unknown codes map to the private-use area.</summary>
    public static string Character(int code)
    {
        // Digits occupy codes 0x16..0x1f, so 0x18 prints '2'.
        if (code is >= 0x16 and <= 0x1f) return ((char)('0' + code - 0x16)).ToString();
        // Upper-case letters run 0x20..0x39 and lower-case 0x3d..0x56, leaving 0x3a..0x3c for the
        // punctuation between them; Encode inverts these same ranges.
        if (code is >= 0x20 and <= 0x39) return ((char)('A' + code - 0x20)).ToString();
        if (code is >= 0x3d and <= 0x56) return ((char)('a' + code - 0x3d)).ToString();
        if (Punctuation.TryGetValue(code, out var pictured)) return pictured.ToString();
        // Any other code becomes U+E000 plus the code, so 0x61 gives U+E061, which Encode turns
        // back into 0x61; unmapped glyphs survive a round trip.
        return ((char)(0xe000 + code)).ToString();
    }

    /// <summary>Encode text to font codes, wide characters as two bytes, with a closing 0.</summary>
    public static byte[] Encode(string text, int wideLead = WideLead)
    {
        // Capacity is one byte per UTF-16 unit plus the terminator; wide characters grow the list
        // past it.
        var bytes = new List<byte>(text.Length + 1);
        foreach (var rune in text.EnumerateRunes())
        {
            var code = rune.Value;
            // Wide characters are the ones Decode builds as U+F0000 + (lead offset × 256) + second
            // byte.
            if (code >= WidePlane)
            {
                // A translation's letters and marks outside the font's own codes.
                var u = code - WidePlane;
                // The lead byte is wideLead plus the high byte of the plane offset: U+F0105 with
                // lead 0xfe gives u = 0x105, so bytes 0xff then 0x05.
                bytes.Add((byte)(wideLead + (u >> 8)));
                bytes.Add((byte)(u & 0xff));
                continue;
            }
            var character = (char)code;
            // Inverse of Character's ranges; U+E000..U+E0FF yields its low byte, restoring codes
            // that Character could only print as private-use characters.
            var letter = character >= '0' && character <= '9' ? character - '0' + 0x16
                : character >= 'A' && character <= 'Z' ? character - 'A' + 0x20
                : character >= 'a' && character <= 'z' ? character - 'a' + 0x3d
                : character is >= '\ue000' and < '\ue100' ? character - 0xe000
                : -1;
            // Reverse lookup in the punctuation table; each glyph appears there once, so the match
            // is unique.
            if (letter < 0)
                foreach (var (code1, glyph) in Punctuation)
                    if (glyph == character) letter = code1;
            // A character with no code, such as '*', stops the whole encode.
            if (letter < 0) throw new InvalidDataException($"Character '{character}' has no font code.");
            bytes.Add((byte)letter);
        }
        // The trailing zero is the terminator Decode stops on.
        bytes.Add(0);
        return bytes.ToArray();
    }

    // Font codes of the punctuation marks.
    private static readonly Dictionary<int, char> Punctuation = new()
    {
        [0x10] = ' ', [0x11] = '+', [0x12] = ',', [0x13] = '-', [0x14] = '.', [0x15] = '/',
        [0x3a] = '[', [0x3b] = ']', [0x3c] = '=', [0x57] = '!', [0x58] = '"', [0x59] = '#', [0x5a] = '%', [0x5b] = '&', [0x5c] = '\'',
        [0x5d] = '(', [0x5e] = ')', [0x5f] = ':', [0x60] = '?',
    };

    /// <summary>True for the empty conversations' block layout: a count word of 0xffff.</summary>
    public static bool IsEmptyBlock(ReadOnlySpan<byte> block) =>
        block.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(block) == 0xffff;

    /// <summary>How many messages a block has; zero for the empty conversations' own layout.</summary>
    public static int Count(ReadOnlySpan<byte> block)
    {
        if (block.Length < 4) throw new InvalidDataException("Message block has no count.");
        // The 0xffff marker is tested before the count is read, since as a count it would fail the
        // 0x7fff limit below.
        if (IsEmptyBlock(block)) return 0;
        var count = BinaryPrimitives.ReadUInt32LittleEndian(block);
        // The stored word is the count minus one, and the offset table needs two bytes per message
        // after the four-byte word: a word of 2 means 3 messages and needs 4 + 6 = 10 bytes.
        if (count > 0x7fff || 4 + (count + 1) * 2 > block.Length)
            throw new InvalidDataException($"Message block count {count + 1} exceeds its {block.Length} bytes.");
        return (int)count + 1;
    }

    /// <summary>A message's confirm-window size in text-box cells, from the block's head.</summary>
    public static (int Width, int Height) WindowCells(ReadOnlySpan<byte> block, int index)
    {
        // Only the low 16 bits of the count word are read here, unlike Count's 32-bit read.
        if (block.Length < 2) throw new InvalidDataException("The dialogue block has no count.");
        // The window table follows the offset table: a stored word n gives n + 1 offsets ending at
        // n × 2 + 6, so with n = 2 and index 1 the pair sits at bytes 12 and 13, the same place
        // Messages and Message compute as sizeAt.
        var at = BinaryPrimitives.ReadUInt16LittleEndian(block) * 2 + 6 + index * 2;
        if (at < 0 || at + 2 > block.Length)
            throw new InvalidDataException($"Message {index}'s window size at 0x{at:x} lies outside the {block.Length}-byte dialogue block.");
        // The first byte is the width, the second the height.
        return (block[at], block[at + 1]);
    }

    /// <summary>A block's messages printed whole, for callers that read them as text.</summary>
    public static string[] PlainMessages(ReadOnlySpan<byte> block, int wideLead = WideLead)
    {
        // Plain and Decode take an array, so the span is copied once for every message.
        var bytes = block.ToArray();
        var count = Count(bytes);
        var messages = new string[count];
        // A live-text control or a non-glyph code in any message throws, so one such message fails
        // the whole block.
        for (var i = 0; i < count; i++) messages[i] = Plain(bytes, i, wideLead);
        return messages;
    }

    /// <summary>A block's one message printed whole; control sequences print nothing.</summary>
    public static string PlainMessage(ReadOnlySpan<byte> block, int index, int wideLead = WideLead) =>
        Plain(block.ToArray(), index, wideLead);

    /// <summary>A message's text, refusing controls that print live campaign text (a number register, an item name, an unresolved character name) and character codes that are no glyph.</summary>
    private static string Plain(byte[] block, int index, int wideLead = WideLead)
    {
        var count = Count(block);
        // Casting to uint turns a negative index into a huge value, so one comparison rejects both
        // ends.
        if ((uint)index >= (uint)count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"The block has {count} messages.");
        var decoded = Decode(block, BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + index * 2)), wideLead: wideLead);
        // No name resolver is passed, so every 0f 05 control stays a CharacterName token and is
        // refused; pauses, pages and window controls pass, pages remaining as blank lines in the
        // text.
        foreach (var token in decoded.Tokens)
            if (token.Kind is TextTokenKind.Number or TextTokenKind.ItemName or TextTokenKind.CharacterName)
                throw new NotSupportedException($"Message {index} has a {token.Kind} control, which prints live campaign text.");
            else if (token.Kind == TextTokenKind.UnknownCharacter)
                throw new InvalidDataException($"Message {index} has character code {token.Value}, which is no glyph.");
        return decoded.Text;
    }
    /// <summary>The block's messages, each decoded with its confirm-window size from the block's head.</summary>
    public static List<TextMessage> Messages(byte[] block, Func<int, string?>? names = null, int wideLead = WideLead)
    {
        // An empty block counts zero, so the result is an empty list.
        var count = Count(block);
        // The head ends where the first message's text begins.
        var blockEnd = int.MaxValue;
        // The smallest text offset marks where the head ends; window sizes are read only from
        // pairs lying wholly before it.
        for (var i = 0; i < count; i++) blockEnd = Math.Min(blockEnd, BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + i * 2)));
        var messages = new List<TextMessage>(count);
        for (var i = 0; i < count; i++)
        {
            var sizeAt = 4 + count * 2 + i * 2;
            // With 3 messages whose first text starts at 16, the pairs sit at 10..15 and all fit;
            // if the first text started at 12, only message 0's pair at 10..11 fits and the rest
            // get null dimensions.
            var sized = sizeAt + 2 <= blockEnd;
            messages.Add(Decode(block, BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + i * 2)),
                sized ? block[sizeAt] : null, sized ? block[sizeAt + 1] : null, names, wideLead));
        }
        return messages;
    }

    /// <summary>One dialogue group's text.</summary>
    public static TextMessage Message(byte[] block, int index, Func<int, string?>? names = null, int wideLead = WideLead)
    {
        // The empty marker is refused here since Count would report zero messages.
        if (IsEmptyBlock(block)) throw new InvalidDataException($"Message {index} reads an empty message block.");
        var count = Count(block);
        var sizeAt = 4 + count * 2 + index * 2;
        // Unlike Messages, the window pair only has to lie inside the block, and an index past the
        // count is not refused here.
        if (index < 0 || 4 + index * 2 + 2 > block.Length || sizeAt + 2 > block.Length)
            throw new InvalidDataException($"Message {index} reads its offset outside the message block.");
        var offset = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + index * 2));
        // Array.IndexOf requires a zero byte at or after the offset, so the text has a terminator
        // inside the block.
        if (offset >= block.Length || Array.IndexOf(block, (byte)0, offset) < 0)
            throw new InvalidDataException($"Message {index} reads its text outside the message block.");
        var message = Decode(block, offset, block[sizeAt], block[sizeAt + 1], names, wideLead);
        // An index past the stored count reads whatever its offset slot points at; the result is
        // kept only when it decodes without raw controls or non-glyph codes.
        if (index >= count && message.Tokens is List<TextToken> tokens && tokens.Exists(t => t.Kind is TextTokenKind.Control or TextTokenKind.UnknownCharacter))
            throw new InvalidDataException($"Message {index} reads bytes that are not message text.");
        return message;
    }

    /// <summary>Decode a dialogue group's text.</summary>
    public static TextMessage Decode(byte[] block, int cursor, int? width = null, int? height = null,
        Func<int, string?>? names = null, int wideLead = WideLead) =>
        Decode(block, cursor, out _, width, height, names, wideLead);

    /// <summary>Decode a dialogue group's text, reporting where its terminator ends.</summary>
    public static TextMessage Decode(byte[] block, int cursor, out int end, int? width = null, int? height = null,
        Func<int, string?>? names = null, int wideLead = WideLead)
    {
        // Next serves the extra bytes a multi-byte sequence needs and throws past the block, while
        // the outer loop just stops at the block's end when no terminator comes.
        byte Next()
        {
            if (cursor >= block.Length) throw new InvalidDataException($"Message text runs past its block at 0x{cursor:x}.");
            return block[cursor++];
        }

        var built = new StringBuilder();
        var tokens = new List<TextToken>();

        // Sums every auto-close control's ticks into AutoCloseTicks.
        var total = 0;
        while (cursor < block.Length)
        {
            var cell = block[cursor++];
            // The terminator is consumed, so end lands one past it.
            if (cell == 0) break;
            if (cell == 1) { built.Append('\n'); continue; }
            if (cell == 2)
            {
                // A page break appends two newlines and records its Page token at the offset just
                // after them, which GlyphCells relies on when it strips them off.
                built.Append("\n\n");
                tokens.Add(new TextToken(TextTokenKind.Page, built.Length, 0, 0));
                continue;
            }
            if (cell == 3) { tokens.Add(new TextToken(TextTokenKind.ConfirmPause, built.Length, 0, 0)); continue; }
            if (cell != 0xf)
            {
                // Codes from 0x10 up to below the lead are single glyphs; lead bytes take one more
                // byte, so 0xff 0x05 with lead 0xfe gives U+F0105; the leftover codes 0x04..0x0e
                // become UnknownCharacter tokens.
                if (cell >= 0x10 && cell < wideLead) built.Append(Character(cell));
                else if (cell >= wideLead) built.Append(char.ConvertFromUtf32(WidePlane + (cell - wideLead) * 256 + Next()));
                else tokens.Add(new TextToken(TextTokenKind.UnknownCharacter, built.Length, 0, cell));
                continue;
            }
            // Every 0x0f control reads a sub-code and a value byte.
            var sub = Next();
            var value = Next();
            switch (sub)
            {
                // Item name takes no value, so the cursor steps back and the second byte is
                // decoded again as text.
                case 0x04: cursor--; tokens.Add(new TextToken(TextTokenKind.ItemName, built.Length, 0, 0)); break;
                // Pause halves its value: 10 gives 5 ticks.
                case 0x00: tokens.Add(new TextToken(TextTokenKind.Pause, built.Length, value / 2, 0)); break;
                // Auto-close gives value / 2 + 1 ticks, rounding down: 10 gives 6, 9 gives 5.
                case 0x02: total += (value + 2) / 2; tokens.Add(new TextToken(TextTokenKind.AutoClose, built.Length, (value + 2) / 2, 0)); break;
                case 0x0d:
                    // The confirm window is followed by its auto-close, 0f 02 N, and the message's end.
                    if (cursor + 3 >= block.Length || block[cursor] != 0xf || block[cursor + 1] != 2 || block[cursor + 3] != 0)
                        throw new InvalidDataException($"A confirmable dialogue delay (0f 0d) at 0x{cursor - 3:x} is not followed by its close.");
                    // For 0f 0d 0a 0f 02 08 00 this gives ticks 6, confirmed ticks (8 + 2) / 2 + 1
                    // = 6 and the fixed value 0xff, while the following AutoClose adds 5 to the
                    // total.
                    tokens.Add(new TextToken(TextTokenKind.ConfirmWindow, built.Length, (value + 2) / 2, 0xff,
                        0, ((block[cursor + 2] + 2) / 2) + 1));
                    break;
                case 0x01: tokens.Add(new TextToken(TextTokenKind.Rate, built.Length, 0, value)); break;
                case 0x0e: tokens.Add(new TextToken(TextTokenKind.CharacterDelay, built.Length, 0, value)); break;
                case 0x05:
                    // A resolver that returns a name splices it into the text with no token; a
                    // missing resolver or a null result leaves a CharacterName token holding the
                    // value.
                    var name = names?.Invoke(value);
                    if (name is not null) built.Append(name);
                    else tokens.Add(new TextToken(TextTokenKind.CharacterName, built.Length, 0, value));
                    break;
                default:
                    // Sub-codes 0x09, 0x0a and 0x0c print one of registers 0..3; other sub-codes
                    // become Control tokens keeping both sub and value.
                    if (NumberControls.TryGetValue(sub, out var number))
                    {
                        if (value > 3)
                            throw new InvalidDataException($"Dialogue number register {value} is outside the window's four registers.");
                        tokens.Add(new TextToken(TextTokenKind.Number, built.Length, 0, value, 0, 0, number.Mode, number.Signed));
                    }
                    else tokens.Add(new TextToken(TextTokenKind.Control, built.Length, 0, value, sub));
                    break;
            }
        }
        // end is one past the terminator, or the block length when none was found.
        end = cursor;
        return new TextMessage(built.ToString(), tokens, total, width, height);
    }

    // Number controls: the sub-code's digit glyph mode and whether a sign prints.
    private static readonly Dictionary<int, (int Mode, bool Signed)> NumberControls = new()
    {
        [0x09] = (0, false), [0x0a] = (1, false), [0x0c] = (1, true),
    };

    /// <summary>The tallest page's rows and the widest row, in four-pixel text-box cells.</summary>
    public static (int Width, int Height) GlyphCells(TextMessage message, BramezoFont font)
    {
        var widest = 0;
        var tallest = 0;
        var from = 0;
        // Page measures the text from the previous break up to to; at a page break it drops the
        // two newlines Decode appended before the Page token's offset.
        void Page(int to, bool broken)
        {
            // A page's row count is its newline-separated pieces, so an empty page still counts
            // one row.
            var rows = message.Text[from..(broken ? to - 2 : to)].Split('\n');
            tallest = Math.Max(tallest, rows.Length);
            foreach (var row in rows)
            {
                var x = 0;
                foreach (var glyph in row.EnumerateRunes())
                    x += glyph.Value >= WidePlane ? PlaneAdvance : font.Advance(Encode(glyph.ToString(), WideLead)[0]);
                widest = Math.Max(widest, x);
            }
            from = to;
        }
        foreach (var token in message.Tokens)
            if (token.Kind == TextTokenKind.Page) Page(token.Offset, true);
        Page(message.Text.Length, false);
        // Pixels round up to four-pixel cells: a 37-pixel row needs 10 cells.
        return ((widest + 3) / 4, tallest);
    }

    // A wide character's advance in pixels.
    private const int PlaneAdvance = 12;

    /// <summary>The block with replaced messages appended past its end, their offsets and window sizes updated.</summary>
    public static byte[] Replace(byte[] block, ContentReplacements replacements, BramezoFont font)
    {
        // An empty block has no messages to replace and comes back unchanged.
        if (IsEmptyBlock(block)) return block;
        var count = Count(block);
        var blockEnd = int.MaxValue;
        // Same head boundary as Messages: window pairs are updated only when they lie before the
        // first text.
        for (var i = 0; i < count; i++) blockEnd = Math.Min(blockEnd, BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + i * 2)));
        byte[]? result = null;
        var tail = new List<byte>();
        // Ascending order lays the appended texts out in index order.
        foreach (var index in replacements.Indices.Order())
        {
            // Indices past the count and offsets past the block are skipped rather than refused.
            if (index >= count) continue;
            var at = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4 + index * 2));
            if (at >= block.Length) continue;
            TextMessage original;
            int end;
            // The original is decoded with the font's lead byte; a malformed original is skipped.
            try { original = Decode(block, at, out end, wideLead: font.Lead); }
            catch (InvalidDataException) { continue; }
            // A last byte other than zero means the original ran to the block's end without a
            // terminator.
            if (end > block.Length || block[end - 1] != 0) continue;
            // The callback gets the original text bytes, terminator included, and returns null to
            // leave the message alone.
            var text = replacements.For(index, block.AsSpan(at, end - at));
            if (text is null) continue;
            var decoded = Decode(text, 0, out var newEnd, wideLead: font.Lead);
            // The replacement must be exactly one message: Decode has to stop on its final byte,
            // and that byte must be the zero terminator.
            if (newEnd != text.Length || text[^1] != 0) throw new InvalidDataException($"Replacement message {index} is not message text ending in 0.");
            foreach (var token in decoded.Tokens)
                if (token.Kind == TextTokenKind.UnknownCharacter && !original.Tokens!.Any(known => known.Kind == TextTokenKind.UnknownCharacter && known.Value == token.Value))
                    throw new InvalidDataException($"Replacement message {index} has byte {token.Value}, which is no glyph and is not in the original.");
            // Replacement texts go after the whole block; the original text bytes stay in place.
            var newAt = block.Length + tail.Count;
            // The offset table holds 16-bit values, so a text starting past 0xffff could not be
            // addressed.
            if (newAt > 0xffff) throw new InvalidDataException($"Replacement message {index} would start at 0x{newAt:x}, past the block's 16-bit offsets.");
            // The block is copied on the first real replacement only; when nothing changes the
            // caller gets the same array back.
            result ??= (byte[])block.Clone();
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4 + index * 2), (ushort)newAt);
            // Resize the message's window by how much the text's cells changed.
            var sizeAt = 4 + count * 2 + index * 2;
            if (sizeAt + 2 <= blockEnd)
            {
                var (oldWidth, oldHeight) = GlyphCells(original, font);
                var (newWidth, newHeight) = GlyphCells(decoded, font);
                // The stored size moves by the change in measured cells, clamped to 1..255: stored
                // width 12, original 10 cells and new 13 cells give 15.
                result[sizeAt] = (byte)Math.Clamp(block[sizeAt] + newWidth - oldWidth, 1, 255);
                result[sizeAt + 1] = (byte)Math.Clamp(block[sizeAt + 1] + newHeight - oldHeight, 1, 255);
            }
            tail.AddRange(text);
        }
        if (result is null) return block;
        // The copied head and original texts, followed by the new texts in index order.
        return [.. result, .. tail];
    }
}
