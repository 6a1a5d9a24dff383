using System;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Field;

/// <summary>
/// The packets the dialogue-window module draws with: the frame pieces, the
/// marker and cursor sprites, the portrait, the text lines and the fill, each
/// primitive followed by the mode packet it is drawn under.
/// </summary>
public sealed class FieldWindowPackets(
    FieldWindowPackets.Rectangle[] pieces,
    FieldWindowPackets.Rectangle[] cursor,
    FieldWindowPackets.Rectangle[] marker,
    (int Page, int Clut)[] portraits,
    (int X, int Y)[] textStrips,
    (int R, int G, int B) fillColour)
{
	public readonly Rectangle[] Pieces = pieces;
	public readonly Rectangle[] Cursor = cursor;
	public readonly Rectangle[] Marker = marker;
	public readonly (int Page, int Clut)[] Portraits = portraits;
	public readonly (int X, int Y)[] TextStrips = textStrips;

	public const int FramePage = 90;
	public const int MarkerPage = 26;
	public const int CursorPage = 26;
	public const int PortraitPage = 155;
	public const int SeparatorPage = 28;
	public const int EndPage = 30;
	/// <summary>The CLUT the frame pieces are drawn with.</summary>
	public const int FrameClut = 15632;
	/// <summary>The marker and cursor CLUT.</summary>
	public const int MarkerClut = 15760;
	/// <summary>The fixed spot where the window's text palettes are loaded.</summary>
	public const int PaletteX = 256, PaletteY = 240;
	/// <summary>The window's two text-strip palettes, the 16 colours at
	/// <c>PaletteX</c>/<c>PaletteY</c> and the 16 after them.</summary>
	public const ushort TextClutEven = 15376, TextClutOdd = 15377;

	public (int R, int G, int B) FillColour { get; init; } = fillColour;

	/// <summary>The window tables as the field overlay (disc 0/14) holds them.</summary>
	/// <remarks>No file of this drop says where in the overlay the frame-piece, cursor, marker,
	/// portrait, text-strip and fill tables lie, so they stay empty: a stage runs, and the first
	/// framed window it draws stops at its missing frame piece until those addresses are known.</remarks>
	public FieldWindowPackets(byte[] overlay) : this([], [], [], [], [], default) { }

	/// <summary>Uploads the window's two text palettes to their fixed spot.</summary>
	public static void UploadTextPalette(PsxVram vram, byte[] executable)
		=> UploadTextPalette(vram, executable, PaletteX, PaletteY);

	/// <summary>Uploads the window's two text palettes (32 colours read out of
	/// the executable) to an absolute VRAM spot.</summary>
	public static void UploadTextPalette(PsxVram vram, byte[] executable, int x, int y)
	{
		// The palette is read from the executable at this fixed load address, so the file offset
		// follows the executable's own layout.
		var palette = BramezoExecutable.FileOffset(executable, 0x8005_0190);
		var colours = new ushort[32];
		for (var i = 0; i < 32; i++) colours[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(executable.AsSpan(palette + i * 2));
		// Both 16-colour CLUTs go in one 32×1 row. CLUT words are y << 6 | x >> 4: 240 << 6 =
		// 15360, plus 256 / 16 = 16 gives 15376, and the next 16 colours give 15377.
		vram.Write(x, y, 32, 1, colours);
	}

	/// <summary>A mode packet's texture-window word. <c>null</c> is no window.</summary>
	public static uint TextureWindow(Rectangle? window)
	{
		if (window is not { } w) return 0;
		// The offsets are the position in 8-texel steps, and the masks are the negated size in
		// 8-texel steps. For Whole, -255 & 0xff = 1 and 1 >> 3 = 0, so both masks are zero; a
		// 32-wide window at X 64 gives mask 28 and offset 8.
		return 0xe200_0000u | (uint)(w.X & 0xff) >> 3 << 10
			| (uint)(w.Y & 0xff) >> 3 << 15
			| (uint)(-w.Width & 0xff) >> 3
			| (uint)(-w.Height & 0xff) >> 3 << 5;
	}

	/// <summary>
	/// The page is masked to bits 0-8 and 11 of the draw-mode word.
	/// </summary>
	public static MenuPacket Mode(int page, Rectangle? window)
		=> new(0xe100_0000u | (uint)(page & 0x9ff), TextureWindow(window));

	/// <summary>The text mode packet: the page of the block's top-left texel,
	/// with no texture window.</summary>
	public static MenuPacket TextMode(int vramX, int vramY)
		=> Mode(MenuPacket.Page(0, 0, vramX, vramY), window: null);

	/// <summary>
	/// The text lines: each line is a 13-row sprite, 14 rows apart; the part
	/// of a line past 64 columns is drawn in a first pass, 256 to the right,
	/// followed by the mode of the next text page.
	/// </summary>
	public static void TextLines(FieldTextWindow text, Field.IFieldWindowSink sink)
	{
		// Each shown line needs its own slot record, so Slots must hold at least Lines entries.
		if (text.Slots.Length < text.Lines)
			throw new InvalidOperationException("The text window's line records are not set up (80032f54).");
		// Colour is packed as R | G << 8 | B << 16; no LineColour gives 0.
		var colour = text.LineColour is { } c ? c.Item1 | c.Item2 << 8 | c.Item3 << 16 : 0;
		// VramX counts 16-bit words, and each word holds four 4-bit texels, so u is the texel
		// offset inside a 64-word page. For example, VramX 70 gives 6 × 4 = 24.
		var u = (text.VramX & 63) * 4;
		// A primitive is drawn under the mode linked after it. That is why the overflow sprites of
		// pass 0 come before the next-page mode at the end of that pass.
		for (var pass = 0; pass < 2; pass++)
		{
			var line = text.Top;
			for (var row = 0; row < text.Lines; row++)
			{
				// Lines form a ring that starts at Top and wraps to 0.
				if (line >= text.Lines) line = 0;
				var length = text.LineColumns[line];
				var glyphs = text.Slots[line];
				// Every row but the highlighted one is drawn raw, so only the highlighted row
				// takes the colour.
				var now = text.Highlight != row;
				if (pass == 0 && length > 64)
				{
					// PaletteX (256) serves here as the 256-pixel offset of the overflow part. u
					// stays the same because VramX + 64 has the same low six bits.
					sink.Link(Sprite(colour, semi: false, raw: now, text.X + PaletteX, text.Y + 14 * row, u, glyphs.V,
						glyphs.Clut, (length - 64) * 4, height: 13));
				}
				if (pass == 1 && length != 0)
					sink.Link(Sprite(colour, semi: false, raw: now, text.X, text.Y + 14 * row, u, glyphs.V,
						glyphs.Clut, length > 64 ? 256 : length * 4, height: 13));
				line++;
			}
			if (pass == 0) sink.Link(TextMode(text.VramX + 64, text.Row));
		}
	}

	/// <summary>One textured sprite (<c>GP0(64/65/66/67)</c>).</summary>
	public static MenuPacket Sprite(int rgb, bool semi, bool raw, int x, int y, int u, int v, int clut, int width, int height)
		=> new((uint)((0x64 | (semi ? 0b10 : 0) | (raw ? 1 : 0)) << 24 | (rgb & 0x00ff_ffff)),
			(ushort)x | (uint)(ushort)y << 16,
			(byte)u | (uint)(byte)v << 8 | (uint)(ushort)clut << 16,
			(ushort)width | (uint)(ushort)height << 16);

	/// <summary>A solid tile (<c>GP0(60/62)</c>).</summary>
	public static MenuPacket Tile(int rgb, bool semi, int x, int y, int width, int height)
		=> new((uint)((0x60 | (semi ? 0b10 : 0)) << 24 | (rgb & 0x00ff_ffff)),
			(ushort)x | (uint)(ushort)y << 16, (ushort)width | (uint)(ushort)height << 16);

	/// <summary>Steps the windows' shared animation frame on a 4-tick clock,
	/// wrapping after five frames.</summary>
	public static void Animate(FieldDialogueWindows windows)
	{
		windows.AnimationTicks++;
		// The frame advances every 4th tick and runs 0-4, so one cycle lasts 20 ticks. Marker and
		// Cursor need at least five entries.
		if ((windows.AnimationTicks & 3) == 0) windows.AnimationFrame++;
		if (windows.AnimationFrame >= 5) windows.AnimationFrame = 0;
	}

	/// <summary>The dialogue separator line between dialogue and choices or two text blocks.</summary>
	public static MenuPacket Separator() => Mode(SeparatorPage, Whole);

	/// <summary>End-of-dialogue packets come after all text glyphs.</summary>
	public static MenuPacket End() => Mode(EndPage, Whole);

	public void Window(FieldDialogueWindow window, int frame, Field.IFieldWindowSink sink)
	{
		var (x, y, width, height) = window.Drawn;
		var transparent = (window.Flags & 0x40) == 0;
		var resized = (window.Flags & 0x20) != 0;
		if (window.Marker is { } marker)
		{
			sink.Link(Sprite(0x808080, semi: false, raw: false, marker.Item1, marker.Item2, 128, 192, MarkerClut, 12, 8));
			sink.Link(Mode(MarkerPage, Marker[frame]));
		}
		if (transparent)
		{
			// The sides span between the 9-row corner offsets. The floor at 0 keeps a short window
			// from giving a negative height; for example, height 50 gives 32.
			var right = Math.Max(height - 18, 0);
			// the eight frame pieces: the four corners, the two vertical sides
			// and the top and bottom middles, each with its own texture window
			var places = new (int X, int Y, int W, int H)[]
			{
				(x - 8, y - 7, Pieces[0].Width, Pieces[0].Height),
				(x + width - 8, y + 9, Pieces[1].Width, right),
				(x + width - 8, y - 7, Pieces[2].Width, Pieces[2].Height),
				(x - 8, y + 9, Pieces[3].Width, right),
				(x - 8, y + height - 9, Pieces[4].Width, Pieces[4].Height),
				(x + 8, y - 7, width - 16, Pieces[5].Height),
				(x + width - 8, y + height - 9, Pieces[6].Width, Pieces[6].Height),
				(x + 8, y + height - 9, width - 16, Pieces[7].Height),
			};
			// Piece i is drawn with texture window Pieces[i], so the order of places must match
			// Pieces and Pieces needs eight entries.
			for (var i = 0; i < 8; i++)
			{
				// All pieces share UV 128,192; their texture windows move those coordinates into
				// each piece's cell.
				sink.Link(Sprite(0x808080, semi: true, raw: false,
					places[i].X, places[i].Y, 128, 192, FrameClut, places[i].W, places[i].H));
				sink.Link(Mode(FramePage, Pieces[i]));
			}
		}
		if (window.PortraitShown == 1)
		{
			// the portrait is drawn as big as it fits in the window (at most
			// 64), against the right edge of a resized window, mirrored otherwise
			var portraitWidth = width - 4 < 64 ? width - 8 : 64;
			var portraitHeight = height - 4 < 64 ? height - 8 : 64;
			var portraitX = resized ? x + width - portraitWidth - 4 : x + 4;
			var portraitY = y + 4;
			int ledX, trailX;
			// Screen corner ledX takes the texture's left column. For an unresized window that is
			// the left edge; for a resized one it is the right edge, which flips the texture
			// horizontally.
			if (!resized) { portraitX--; ledX = portraitX; trailX = portraitX + portraitWidth; }
			else { ledX = portraitX + portraitWidth; trailX = portraitX; }
			var (pox, poy) = Portraits[window.PortraitPicture];
			var screen = new[] {
				(ledX, portraitY), (trailX, portraitY), (ledX, portraitY + portraitHeight), (trailX, portraitY + portraitHeight),
			};
			// The full 64×64 texel block is always mapped, so a smaller portrait scales it down.
			var cells = new[] { (pox, poy), (pox + 0x40, poy), (pox, poy + 0x40), (pox + 0x40, poy + 0x40) };
			// The CLUT sits at row 224 + picture, column 0; for example, picture 2 gives 226 << 6
			// = 14464.
			sink.Link(MenuPacket.TexturedQuad(screen, cells,
				(0xe0 + window.PortraitPicture) << 6, PortraitPage,
				0x808080, false, false));
			sink.Link(Mode(PortraitPage, Whole));
		}
		if (window.Choice == 0 && window.Age == 0 && window.Transition == 0)
		{
			// the cursor sits right of a left-hand portrait, else at the
			// window's left + 22
			var cursorX = window.PortraitShown == 1 && !resized ? x + 90 : x + 22;
			// 14 is the same line pitch TextLines uses. For example, cursor 1 with first 2 gives y
			// + 50.
			var cursorY = (window.ChoiceCursor + window.ChoiceFirst) * 14 + y + 8;
			sink.Link(Sprite(0x808080, semi: false, raw: false,
				cursorX, cursorY, 128, 192, MarkerClut, 8, 12));
			sink.Link(Mode(CursorPage, Cursor[frame]));
		}
		if (transparent)
		{
			// the window's fill colour, semi-transparent, then the stock page
			// with no texture window
			var (fr, fg, fb) = FillColour;
			// The fill is inset one row at top and bottom.
			sink.Link(Tile(fr | fg << 8 | fb << 16, semi: true, x, y + 1, width, height - 2));
			sink.Link(Mode(FramePage, null));
		}
	}

	/// <summary>
	/// With a size of 255, both texture-window masks come out 0.
	/// </summary>
	private static readonly Rectangle Whole = new(0, 0, 255, 255);

	public readonly record struct Rectangle(int X, int Y, int Width, int Height);
}
