namespace Bramezo;

// The stock answer the recorded confirmation dialogue produced (battle_207
// foot 0x801c040c, bundle 25 transcript captures 00014-00031).
public enum GearShopAnswer : byte
{
    /// <summary>
    /// None is last, at 7, not zero; a default-initialised answer reads as Purchase.
    /// </summary>
    Purchase,
    LeaveList,
    Sell,
    LeaveSale,
    Refuel,
    RefuelPartial,
    Restore,
    None,
}
