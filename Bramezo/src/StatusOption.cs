namespace Bramezo;

// The status screen detail's three options (string table 41 indices 4517,4527,4511).
public enum StatusOption : byte
{
    /// <summary>
    /// The values follow row order, not string-index order: 4517, 4527, 4511.
    /// </summary>
    Equip,
    Abilities,
    Skills,
}
