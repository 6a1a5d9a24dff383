/*
 * Gathers the state of a gear shop list view into one immutable positional record: rows, cursor
 * and scroll, gold and price figures, widths and decorations.
 */
namespace Bramezo.Menu
{
    /// <summary>
    /// Record equality compares every field, but the array fields compare by reference, so two
    /// views whose arrays hold equal contents are still unequal.
    /// </summary>
    public sealed record MenuGearShopListView(
        bool Tune,
        MenuGearShopRow[] Rows,
        int Cursor,
        int Scroll,
        int Count,
        int ListTicks,
        int Kind,
        int Item,
        int DescriptionWidth,
        bool StoredShown,
        int StoredWidth,
        int PresentWidth,
        MenuGearShopPilot[] Shown,
        uint Gold,
        uint Cost,
        uint TradeIn,
        uint Left,
        int LabelWidth,
        int FirstLabelWidth,
        MenuGearShopDecorations Decorations);
}
