using System;

namespace Bramezo;

/// <summary>The purchase half of the merchant: the basket's total, what one more pick allows, and the purchase itself.</summary>
public sealed partial class ShopState
{
    /// <summary>
    /// Every basket count times its stock price. checked throws OverflowException instead of
    /// wrapping, as SaleTotal does.
    /// </summary>
    public uint PurchaseTotal
    {
        get
        {
            uint total = 0;
            var stock = Catalog.Stock;
            for (int i = 0; i < Basket.Length && i < stock.Length; i++)
                total = checked(total + (uint)Basket[i] * stock[i].Price);
            return total;
        }
    }

    /// <summary>
    /// Whether one more of the stock row fits: the basket's total plus its price stays within the
    /// gold, and the held stack plus the basket stays below 99. A row past the stock allows nothing.
    /// </summary>
    public bool CanBuy(int row)
    {
        if (Campaign is not { } world || (uint)row >= (uint)Basket.Length || row >= Catalog.Stock.Length) return false;
        ShopStockEntry entry = Catalog.Stock[row];
        if ((ulong)PurchaseTotal + entry.Price > world.Gold) return false;
        // Stock ids use the inventory's encoding, category * 256 plus the item number.
        return world.Inventory.Quantity(entry.Item) + Basket[row] < 99;
    }

    /// <summary>
    /// Checks every basket row before changing anything, so a fault or rejection leaves the
    /// inventory and gold untouched; then adds each pick to its stack or to the first empty slot of
    /// its category, and takes the total from the gold.
    /// </summary>
    public ShopResult Purchase()
    {
        var world = Campaign ?? throw new InvalidOperationException("The shop no longer owns a campaign invocation.");
        var stock = Catalog.Stock;
        if (Basket.Length != stock.Length) return Result = ShopResult.MerchantFault;
        bool selectedAny = false;
        // Empty slots each category still needs for items not held yet.
        Span<int> needed = stackalloc int[world.Inventory.Categories.Length];
        for (int i = 0; i < Basket.Length; i++)
        {
            int quantity = Basket[i];
            if (quantity is < 0 or > 99) return Result = ShopResult.MerchantFault;
            if (quantity == 0) continue;
            selectedAny = true;
            int category = stock[i].Item >> 8, item = stock[i].Item & 0xff;
            if ((uint)category >= (uint)needed.Length || item == 0) return Result = ShopResult.Unavailable;
            int held = world.Inventory.Quantity(stock[i].Item);
            if (held + quantity > 99) return Result = ShopResult.StackFull;
            if (held == 0 && Array.FindIndex(world.Inventory.Categories[category], stack => stack.Item == item) < 0)
                needed[category]++;
        }
        if (!selectedAny) return Result = ShopResult.NoSelection;
        if (PurchaseTotal > world.Gold) return Result = ShopResult.InsufficientGold;
        for (int category = 0; category < needed.Length; category++)
            if (needed[category] > Array.FindAll(world.Inventory.Categories[category], stack => stack.Item == 0).Length)
                return Result = ShopResult.InventoryFull;
        uint total = PurchaseTotal;
        for (int i = 0; i < Basket.Length; i++)
            if (Basket[i] != 0)
                world.Inventory.Add(stock[i].Item >> 8, stock[i].Item & 0xff, Basket[i]);
        world.Gold -= total;
        Array.Clear(Basket);
        return Result = ShopResult.Ok;
    }
}
