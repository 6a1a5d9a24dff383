/*
 * Immutable snapshot of one item screen frame, built by MenuItemsScreen.View.
 */
namespace Bramezo.Menu;

public sealed record MenuItemsView(int Cursor, int Scroll, int Limit, int CursorTicks, int MainCursor,
	uint PlayTicks, MenuItemRow?[] Rows, MenuItemDescription? Description);
