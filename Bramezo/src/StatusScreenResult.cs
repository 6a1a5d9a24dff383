namespace Bramezo;

// Result of one input transaction on the status screen's member rows
// (overlay 7 foot 0x800c52d8): Entered raised the member's detail page,
// Refused beeped at an empty row.
public enum StatusScreenResult : byte
{
    /// <summary>
    /// None is zero; Closed is the last value, 5.
    /// </summary>
    None,
    Moved,
    Member,
    Entered,
    Refused,
    Closed,
}
