namespace Bramezo;

// The shop page machine (overlay 3 foot 0x800c6a7c paging the overlay 3 page
// renderer foot 0x800c59c0): nine pages above the script-driven closing.
public enum ShopPage : byte
{
    /// <summary>
    /// Closed is zero, so a default page shows nothing; Main is 1.
    /// </summary>
    Closed,     // nothing on screen (the inherited scripted close)
    Main,       // the first menu: purchase, sale, put away, refuel, restore, finish
    Buy,        // purchase: the stock page with the price label and help lines
    Categories, // the twelve category choices
    Sell,       // the bag list behind every category but Equipped
    Equipped,   // the equipped page behind the Equipped category
    BuyConfirm, // the amount phase with the Purchase command
    BuyCancel,  // the amount phase with the Quit command
    SellConfirm,
    SellCancel,
}
