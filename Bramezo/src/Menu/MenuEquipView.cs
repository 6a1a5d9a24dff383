/*
 * Immutable records holding the state of an equipment menu screen and its item list rows.
 */
namespace Bramezo.Menu;

/// <summary>
/// Record equality compares the arrays by reference, not contents.
/// </summary>
public sealed record MenuEquipView(MenuStatusView Status, int Page, int Row, int Top, int Count, CharacterDisplayStats Before, int[] StripWidths,
                                   bool ListOpen = false, int Cursor = 0, int ListTicks = 0, bool Compared = false, MenuEquipRow[] Rows = null,
                                   int[] Description = null, bool ListAccessory = false, int Described = 0, int DescribedTable = 0);
public sealed record MenuEquipRow(int Item, int Quantity, int NameWidth, int QuantityWidth);
