namespace Bramezo;

/// <summary>
/// Native result of the player-name entry screen for current-input dispatch.
/// </summary>
public enum NameEntryResult : byte
{
    /// <summary>
    /// None is zero; Entered is the last value, 6.
    /// </summary>
    None,
    Typed,
    Erased,
    Full,
    Invalid,
    Empty,
    Entered,
}
