/*
 * Holds one dialogue string with its timing controls and box size, all checked once when it is
 * built. The constructor records where each rune starts in UTF-16 and checks every control's
 * offset and durations against that table. Load reads the same values from a JSON object and
 * passes them to the constructor, so JSON input gets the same checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace CalnoDex.World;

public sealed class DialogueText
{
    private readonly DialogueToken[] _tokens;
    /// <summary>
    /// Entry i is the UTF-16 index where rune i starts, and one last entry equals Text.Length; for
    /// "a😀b" it is [0, 1, 3, 4], because the emoji takes two chars.
    /// </summary>
    private readonly int[] _utf16;
    public string Text { get; }
    public int AutoCloseTicks { get; }
    public int Columns { get; }
    public int Lines { get; }
    public ReadOnlySpan<DialogueToken> Tokens => _tokens;
    public ReadOnlySpan<int> Utf16Offsets => _utf16;
    public DialogueText(string text, ReadOnlySpan<DialogueToken> tokens = default,
        int autoCloseTicks = 0, int columns = 68, int lines = 4)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (autoCloseTicks < 0 || columns < 0 || lines < 0)
            throw new ArgumentException("Invalid dialogue timing or dimensions.");

        Text = text;
        AutoCloseTicks = autoCloseTicks;
        Columns = columns;
        Lines = lines;
        var boundaries = new List<int> { 0 };
        int offset = 0;
        foreach (var rune in text.EnumerateRunes()) { offset += rune.Utf16SequenceLength; boundaries.Add(offset); }
        _utf16 = boundaries.ToArray();
        _tokens = tokens.ToArray();
        int previous = 0;
        foreach (var token in _tokens)
        {
            // Offsets count runes, not chars, so they run from 0 to the rune count inclusive and
            // must not decrease; equal offsets pass. For "a😀b" the valid range is 0 to 3.
            if (token.Offset < previous || token.Offset >= _utf16.Length || token.Ticks < 0)
                throw new ArgumentException("A dialogue control lies outside its text or source clock.");
            previous = token.Offset;
            switch (token.Kind)
            {
                case DialogueTokenKind.Page:
                case DialogueTokenKind.Pause:
                case DialogueTokenKind.AutoClose:
                case DialogueTokenKind.ConfirmPause:
                    break;
                case DialogueTokenKind.ConfirmWindow:
                    if (token.Ticks < 1 || token.ConfirmedTicks < 1)
                        throw new ArgumentException("A confirmable window needs positive source durations.");
                    break;
                case DialogueTokenKind.Rate:
                case DialogueTokenKind.CharacterDelay:
                    // Ticks below 0 were already rejected above, so these two kinds accept 0 to
                    // 255.
                    if (token.Ticks > byte.MaxValue)
                        throw new ArgumentException("A text rate or character delay exceeds its source range.");
                    break;
                default: throw new ArgumentException("Unknown dialogue control.");
            }
        }
    }
    public static DialogueText Load(JsonElement source)
    {
        var tokens = source.TryGetProperty("tokens", out var list) ? new DialogueToken[list.GetArrayLength()] : [];
        // When "tokens" is absent, list stays a default element whose kind is Undefined, so this
        // loop is skipped and the empty array is used.
        int n = 0; if (list.ValueKind != JsonValueKind.Undefined) foreach (var item in list.EnumerateArray()) tokens[n++] = DialogueToken.Load(item);
        // A missing "dimensions", "width", "height" or "auto_close_ticks" falls back to 68, 4 or
        // 0. "text" is required: GetProperty throws KeyNotFoundException when it is absent.
        bool dims = source.TryGetProperty("dimensions", out var d);
        return new(source.GetProperty("text").GetString()!, tokens,
            source.TryGetProperty("auto_close_ticks", out var close) ? close.GetInt32() : 0,
            dims && d.TryGetProperty("width", out var width) ? width.GetInt32() : 68,
            dims && d.TryGetProperty("height", out var height) ? height.GetInt32() : 4);
    }
}
