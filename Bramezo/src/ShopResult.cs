namespace Bramezo;

// The script context's error code after a shop call (save 0x119a, read back
// by the factory control script's tests).
public enum ShopResult : byte
{
    /// <summary>
    /// None is zero and distinct from Ok at 1, so a default result is not a success.
    /// </summary>
    None,
    Ok,
    NoSelection,
    Unavailable,
    InsufficientGold,
    StackFull,
    InventoryFull,
    Unsellable,
    /// <summary>
    /// The basket or the sale list no longer agrees with the inventory it was built from.
    /// </summary>
    MerchantFault,
}
