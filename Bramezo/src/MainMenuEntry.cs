namespace Bramezo;

// The main menu's entries: the cursor is a row index into this set.
public enum MainMenuEntry : byte
{
    /// <summary>
    /// The cursor row maps straight to the value: row 0 is Exit and row 6 is Status.
    /// </summary>
    Exit,
    File,
    Gear,
    Abilities,
    Items,
    Equip,
    Status,
}
