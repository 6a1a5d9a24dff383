namespace Bramezo;

// The row dialog's four options (string table 57 indices 5109..5121).
public enum GearOption : byte
{
    /// <summary>
    /// Equip is 0 through Boarding at 3, one value per dialog row in order.
    /// </summary>
    Equip,
    Abilities,
    GearOption,
    Boarding,
}
