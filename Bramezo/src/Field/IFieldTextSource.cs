namespace Bramezo.Field;

/// <summary>
/// The game-owned text resources a glyph expansion needs that the script
/// data does not carry: the system fonts, the runtime name
/// arrays, and the item/command name tables.
/// </summary>
public interface IFieldTextSource
{
    /// <summary>font_18pt base of page 0 (0x7F).</summary>
    int FontLead { get; }
    /// <summary>font_18pt base of page 1 (0x80).</summary>
    int FontNarrow { get; }
    /// <summary>font_18pt base of page 2 (0x81).</summary>
    int FontTrail { get; }
    /// <summary>font_12pt base.</summary>
    int FontBase { get; }

    /// <summary>Party member name.</summary>
    TextCursor SystemMember(int member);
    /// <summary>Runtime name slot.</summary>
    TextCursor Name(int slot);
    /// <summary>User party-name code.</summary>
    int PartyName(int code);
    /// <summary>Item/command code.</summary>
    int ItemName(int code);

    /// <summary>One glyph bitmap: page = lead byte
    /// 0x7F/0x80/0x81, code = the char.</summary>
    System.ReadOnlySpan<byte> Glyph(int lead, int code);
}
