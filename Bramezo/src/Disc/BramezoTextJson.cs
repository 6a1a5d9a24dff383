/*
 * Serializes decoded TextMessage values into JSON, one object per message holding its text, its
 * tokens, its auto-close total and its window dimensions. Write emits one message onto a caller's
 * writer, and Serialize wraps a sequence of them in an array and returns it as a string.
 */
namespace Bramezo.Disc;

using System.Text;
using System.Text.Json;

/// <summary>Dialogue messages as JSON.</summary>
public static class BramezoTextJson
{
    /// <summary>
    /// Mode 0 uses font codes 0x61..0x6a, 0x7e and 0x7d, which Character has no mapping for, so
    /// they come out as private-use characters that Encode maps back; any other mode uses plain
    /// '0'..'9', '-' and '+'.
    /// </summary>
    private static (string Digits, string Minus, string Plus) NumberGlyphs(int mode) => mode == 0
        ? (string.Concat(Enumerable.Range(0x61, 10).Select(BramezoText.Character)), BramezoText.Character(0x7e), BramezoText.Character(0x7d))
        : (string.Concat(Enumerable.Range(0x16, 10).Select(BramezoText.Character)), BramezoText.Character(0x13), BramezoText.Character(0x11));

    /// <summary>Write one message as a JSON object.</summary>
    public static void Write(Utf8JsonWriter writer, TextMessage message)
    {
        writer.WriteStartObject();
        writer.WriteString("text", message.Text);
        writer.WriteStartArray("tokens");
        // Each token's type name and fields depend on its kind, and every token ends with its
        // offset.
        foreach (var token in message.Tokens!)
        {
            writer.WriteStartObject();
            switch (token.Kind)
            {
                case TextTokenKind.Page: writer.WriteString("type", "page"); break;
                case TextTokenKind.ConfirmPause: writer.WriteString("type", "confirm_pause"); break;
                case TextTokenKind.ItemName: writer.WriteString("type", "item_name"); break;
                case TextTokenKind.Pause: writer.WriteString("type", "pause"); writer.WriteNumber("ticks", token.Ticks); break;
                case TextTokenKind.AutoClose:
                    writer.WriteString("type", "auto_close");
                    writer.WriteNumber("ticks", token.Ticks);
                    break;
                case TextTokenKind.ConfirmWindow:
                    writer.WriteString("type", "confirm_window");
                    writer.WriteNumber("ticks", token.Ticks);
                    writer.WriteNumber("confirmed_ticks", token.ConfirmedTicks);
                    // timeout_choice carries the token's value, which Decode sets to 0xff for
                    // every confirm window.
                    writer.WriteNumber("timeout_choice", token.Value);
                    break;
                case TextTokenKind.Rate: writer.WriteString("type", "rate"); writer.WriteNumber("value", token.Value); break;
                case TextTokenKind.CharacterDelay:
                    writer.WriteString("type", "character_delay");
                    writer.WriteNumber("value", token.Value);
                    break;
                case TextTokenKind.Number:
                    // A number token lists the glyphs its register prints with, and its sign
                    // glyphs only when it is signed.
                    var (digits, minus, plus) = NumberGlyphs(token.NumberMode);
                    writer.WriteString("type", "number");
                    writer.WriteNumber("register", token.Value);
                    writer.WriteString("digits", digits);
                    if (token.Signed)
                    {
                        writer.WriteString("minus", minus);
                        writer.WriteString("plus", plus);
                    }
                    break;
                case TextTokenKind.CharacterName: writer.WriteString("type", "character_name"); writer.WriteNumber("value", token.Value); break;
                case TextTokenKind.Control:
                    // Generic controls are written as unresolved with both sub and value, so no
                    // bytes of the control are lost.
                    writer.WriteString("type", "unresolved"); writer.WriteNumber("sub", token.Sub); writer.WriteNumber("value", token.Value); break;
                case TextTokenKind.UnknownCharacter: writer.WriteString("type", "unresolved_character"); writer.WriteNumber("value", token.Value); break;
            }
            // The offset is the UTF-16 position in text where the token applies.
            writer.WriteNumber("offset", token.Offset);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteNumber("auto_close_ticks", message.AutoCloseTicks);
        writer.WriteStartObject("dimensions");
        // dimensions stays an empty object when there is no window size; Height is read alongside
        // Width, and Messages and Message set both or neither.
        if (message.Width is { } w) { writer.WriteNumber("width", w); writer.WriteNumber("height", message.Height!.Value); }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>The messages as a JSON array.</summary>
    public static string Serialize(IEnumerable<TextMessage> messages)
    {
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartArray();
        foreach (var message in messages) Write(writer, message);
        writer.WriteEndArray();
        // Flush pushes the writer's buffered output into the stream before it is read; disposal
        // only comes after the return.
        writer.Flush();
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
