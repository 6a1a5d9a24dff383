namespace Bramezo;

// Result of one input transaction on the Main Menu's Exit and File rows.
public enum MainMenuResult : byte
{
    /// <summary>
    /// None is zero and means no input was taken.
    /// </summary>
    None,
    Moved,
    Refused,
    Entered,
    Closed,
}
