namespace Bramezo.Disc;

/// <summary>
/// The twelve control-token kinds the dialogue decoder identifies
/// (FUN_8009A864).
/// </summary>
public enum TextTokenKind : byte
{
    /// <summary>
    /// Twelve kinds from 0 to 11; UnknownCharacter, 11, is the last.
    /// </summary>
    Page = 0,
    ConfirmPause = 1,
    Pause = 2,
    AutoClose = 3,
    ConfirmWindow = 4,
    Rate = 5,
    CharacterDelay = 6,
    Number = 7,
    ItemName = 8,
    CharacterName = 9,
    Control = 10,
    UnknownCharacter = 11
}
