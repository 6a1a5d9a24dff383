namespace Bramezo;

// The inventory holds one inherited item-count byte per item id (battle_202
// foot 0x801d8d24 reading save 0x17ab).
// Applying a usable item spends one (overlay 2 foot 0x80086578); the
// scripted deaths do not add or spend item counts.
public struct ItemStack
{
    public int Item;
    /// <summary>
    /// This is an int, while the inventory keeps one byte per item, so counts above 255 fit here
    /// but not there.
    /// </summary>
    public int Quantity;
}
