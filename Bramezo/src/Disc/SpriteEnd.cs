namespace Bramezo.Disc;

/// <summary>
/// Terminal kind of a sprite script, reported by the loader through
/// <c>context+0x20</c> as an address-independent token.
/// </summary>
public enum SpriteEnd : byte
{
    /// <summary>
    /// Values start at 0x80, clear of cue kinds 0-7; 0x83-0x8D have no name.
    /// </summary>
    Release = 0x80,
    Hold = 0x81,
    Loop = 0x82,
    Hide = 0x8E
}
