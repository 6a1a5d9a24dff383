namespace Bramezo;

/// <summary>
/// Result of the battle party-organization screen for input dispatch.
/// </summary>
public enum PartyOrganizationResult : byte
{
    /// <summary>
    /// None is zero; Leave is the last value, 5.
    /// </summary>
    None,
    Picked,
    Swapped,
    Refused,
    Released,
    Leave,
}
