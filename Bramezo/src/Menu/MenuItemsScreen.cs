/*
 * Builds the item menu screen as packets in an order table. View reads the items state, text
 * widths and menu bytes from program memory into a MenuItemsView. Entering, Closing and Draw pass
 * that view to Frame, which adds label, row, cursor, scroll-bar, window and backdrop packets.
 * While entering or closing, list packets pass through a screen matrix and the main menu's top
 * panels are drawn too.
 */
using CalnoDex.PS1;

namespace Bramezo.Menu;

public static class MenuItemsScreen
{
	private const int Entry = 4;
	public const uint LabelTexts = 0x801E_A548u;
	public static readonly MenuWindow[] Windows =
	[
		new(1, 204, 198, 80, 16, false, Entry, false), new(3, 12, 10, 292, 132, true, Entry, true),
		new(4, 8, 143, 304, 34, true, Entry, false)
	];
	public const int Labels = 8;

	public static bool Entering(MenuProgram program, MainMenuView main, MenuItemsView view, int frame,
		MenuOrderTable table, MenuScreenMatrix? start = null)
	{
		int arrival = 1 + MenuEntry.SlideOutFrames(main);
		var matrix = MenuEntry.Matrix(frame, 1, start);
		bool opening = frame >= 1;
		Frame(program, view, table, opening ? matrix : null, opening,
			frame >= arrival ? null : new MenuEntry.Top(main, Math.Max(0, frame - 1), true, true), true);
		// Done only once the top panels are gone (frame past arrival) and the matrix has stopped
		// moving.
		return frame > arrival && matrix.Settled;
	}

	public static bool Closing(MenuProgram program, MainMenuView main, MenuItemsView view, int frame,
		MenuOrderTable table, Action<MenuOrderTable> top)
	{
		// A null locale ends the close: the caller's top callback draws into the table instead,
		// and true is returned.
		if (MenuEntry.Closing(main, frame) is not { } locale) { top(table); return true; }
		Frame(program, view, table, MenuEntry.Closing(frame), true, locale, false);
		return false;
	}

	public static void Draw(MenuProgram program, MenuItemsView view, MenuOrderTable table)
	{
		Frame(program, view, table, null, true, null, true);
	}

	private static void Frame(MenuProgram program, MenuItemsView view, MenuOrderTable table,
		MenuScreenMatrix? matrix, bool built, MenuEntry.Top? top, bool listCursor)
	{
		// View sets TargetRow to -1 unless the item has availability bits 192, so these labels
		// appear only for such items.
		if (view.Description is { } text && text.TargetRow >= 0)
		{
			table.AddElement(Label(program, text.TargetRow, text.TargetWidth));
			table.AddElement(Label(program, text.RangeRow, text.RangeWidth));
		}
		table.AddElement(MenuPacket.DrawMode(5, false, false, 0U));
		// Only list content goes through the matrix; panels, money and play time are added
		// unmoved.
		var add = matrix?.Through(table.AddElement) ?? table.AddElement;
		if (top is { } locale) MenuEntry.Panels(program, locale, table.AddElement);
		MenuEntry.Money(program, top, table.AddElement);
		MenuMainScreen.PlayTime(program, view.PlayTicks, table.AddElement);
		var regions = top is { Gold: true } ? new[] { MenuMainScreen.Windows[0] } : [];
		var windows = new List<MenuWindow>(regions);
		if (built)
		{
			if (listCursor) ListCursor(program, view.Cursor, view.CursorTicks, add);
			Rows(view, add);
			// Limit 0 gives a full 116-high bar. Otherwise, with Limit 42, step is 100, and at
			// Scroll 42 the bar starts at y 60 and ends at 134, the same end as the full bar.
			int height = view.Limit == 0 ? 116 : 74,
				step = view.Limit == 0 ? 0 : 4200 / view.Limit;
			MenuEquipScreen.Bar(program, 12, 18 + view.Scroll * step / 100, height, add);
			windows.AddRange(Windows);
		}
		else windows.Add(MenuMainScreen.Windows[1]);
		MenuWindows.Link(program, table, windows, matrix);
		MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
		MenuMainScreen.Backdrop(table);
	}

	public static void Rows(MenuItemsView view, Action<MenuPacket> add)
	{
		for (int cell = 0; cell < view.Rows.Length; cell++)
			if (view.Rows[cell] is { } row) { add(Name(cell, row)); add(Quantity(cell, row)); }
		// The selected row is drawn a second time through Full, over its normal strips.
		if (view.Description is not { } text || view.Rows[text.Cell] is not { } selected) return;
		add(Full(Strip(text.Cell, 1, selected.Usable, selected.NameWidth, 16, 147)));
		add(Full(Strip(text.Cell, 2, selected.Usable, selected.QuantityWidth,
			(selected.QuantityWidth == 16 ? 4 : 0) | 120, 147)));
		add(Description(text.Width));
	}

	private static MenuPacket Name(int cell, MenuItemRow row) =>
		Strip(cell, 1, row.Usable, row.NameWidth, ((cell & 1) * 136 + 40) & ~7, (cell >> 1) * 16 + 14);

	private static MenuPacket Quantity(int cell, MenuItemRow row) =>
		Strip(cell, 2, row.Usable, row.QuantityWidth, ((cell & 1) * 136 + 144) & ~7, (cell >> 1) * 16 + 14);

	public static MenuPacket Strip(int cell, int plane, bool usable, int width, int x, int y)
	{
		// The source strip is 13 pixels high; usable rows use colour 128 and unusable ones 32,
		// with page bit 32.
		int u = (cell & 1) * 96, v = (cell >> 1) * 13 + 128, clut = usable ? 128 : 32;
		var o = new[] { (x, y), (x + width, y), (x, y + 13), (x + width, y + 13) };
		var t = new[] { (u, v), (u + width, v), (u, v + 13), (u + width, v + 13) };
		return MenuPacket.TexturedQuad(o, t, MenuPacket.Clut((plane - 1) * 16, 465), MenuPacket.Page(0, 0, 384, 128) | (usable ? 0 : 32),
			clut * 0x10101, !usable, false);
	}

	public static MenuPacket Full(MenuPacket packet)
	{
		uint[] words = (uint[])packet.Words.Clone();
		// The clone leaves the input packet unchanged; clearing bit 25 drops the PS1
		// semi-transparency flag, and the colour is set to 0x808080.
		words[0] = (words[0] & 0xfd_00_00_00u) | 0x80_80_80;
		return new(words);
	}

	public static MenuPacket Description(int width, int x = 28, int y = 161, int row = 0) =>
		MenuPacket.TexturedQuad([(x, y), (x + width, y), (x, y + 13), (x + width, y + 13)],
			[(0, 78), (width, 78), (0, 91), (width, 91)], MenuPacket.Clut((row & 1) * 16, 465), MenuPacket.Page(0, 0, 320, 0),
			0x80_80_80, false, false);

	public static MenuPacket Label(MenuProgram program, int row, int width) =>
		MenuStatusScreen.Strip(row, Entry, width, program.UHalf(0x801E_9EC4u + (uint)(row * 4)), program.UHalf(0x801E_9EE4u));

	public static void ListCursor(MenuProgram program, int cell, int ticks, Action<MenuPacket> add, int mode = 0)
	{
		// Counts down 4,3,2,1,0 with one step per 6 ticks; ticks 30 gives -1, which the second
		// modulo turns back into 4.
		int index = ((4 - ticks / 6) % 5 + 5) % 5;
		if (mode == 2) { program.Glyphs.Emit(add, 347 + index, 24 + (cell & 1) * 136, 20 + (cell >> 1) * 16, 4096); return; }
		program.Glyphs.Emit(add, 347 + index, 28 + (cell & 1) * 136, 17 + (cell >> 1) * 16, 4096);
	}

	public static MenuItemsView View(Bramezo.Disc.BramezoDisc disc, MenuProgram program, ItemsScreenState items,
		int mainCursor, int cursorTicks, uint playTicks)
	{
		var text = MenuText.For(disc);
		var rows = new MenuItemRow?[16];
		// Sixteen cells show eight rows of two, starting at stack Scroll*2 and stopping at stack
		// 150.
		for (int cell = 0; cell < rows.Length; cell++)
		{
			int index = items.Scroll * 2 + cell;
			if (index >= 150) break;
			var stack = items.Stack(index);
			if (stack.Item != 0 && stack.Quantity != 0)
			{
				int quantity = Math.Min(stack.Quantity, 99);
				rows[cell] = new(stack.Item, quantity, items.Usable(index),
					text.Width(text.ItemName(stack.Item)), text.Width(text.Quantity(quantity)));
			}
		}
		MenuItemDescription? description = null;
		// items.Cursor must be 0 to 15; there is no description for an empty cell.
		if (rows[items.Cursor] is { } selected)
		{
			var item = items.Item(items.Index);
			int target = -1, range = -1, gate = text.ItemTarget(selected.Item);
			// Bit 16384 of gate gives target 2; otherwise bit 4096 clear gives 1 and set gives 0.
			// Range is 3 to 6. Both index the bytes at LabelTexts.
			if ((item.Availability & 192) != 0)
			{ target = (gate & 16384) != 0 ? 2 : (gate & 4096) == 0 ? 1 : 0; range = (gate & 3) + 3; }
			description = new MenuItemDescription(items.Cursor, text.Width(text.ItemDescription(selected.Item)),
				target, range,
				target < 0 ? 0 : text.Menu(program.Byte(LabelTexts + (uint)target)),
				range < 0 ? 0 : text.Menu(program.Byte(LabelTexts + (uint)range)));
		}
		return new(items.Cursor, items.Scroll, items.Limit, cursorTicks, mainCursor, playTicks, rows, description);
	}

	public static int[] LabelTextIds(MenuProgram program) => program.ByteArray(LabelTexts, Labels);
}
