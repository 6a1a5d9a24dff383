/*
 * Immutable value records holding an item row's values and an item description's layout numbers.
 */
namespace Bramezo.Menu;

public readonly record struct MenuItemRow(int Item, int Quantity, bool Usable, int NameWidth, int QuantityWidth);
public readonly record struct MenuItemDescription(int Cell, int Width, int TargetRow, int RangeRow, int TargetWidth, int RangeWidth);
