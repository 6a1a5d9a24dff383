namespace Bramezo;

/// <summary>
/// Result of the native Main Menu Equip/Gear input transaction.
/// </summary>
public enum GearScreenResult : byte
{
    /// <summary>
    /// None is zero; Closed is the last value, 6.
    /// </summary>
    None,
    Moved,
    Member,
    Entered,
    Boarded,
    Refused,
    Closed,
}
