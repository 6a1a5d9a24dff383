using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>A sprite bank: an animation table, a frame table and a palette section. A frame's
/// pieces are either pictures packed in the bank or pictures already in VRAM; the latter are
/// read through <see cref="Frame"/> with the field's <see cref="SpriteSheet"/>.</summary>
public sealed class SpriteBank
{
	/// <summary>Bytes loaded after the bank, read where palette reads run past its end.</summary>
	public System.ReadOnlyMemory<byte> Following { get; init; } = System.ReadOnlyMemory<byte>.Empty;
	public const int PartSize = 24;

	public byte[] Data { get; private set; } = [];
	/// <summary>The bytes between the animation table's entries and its first animation record.</summary>
	public byte[] FrameAliases { get; private set; } = [];
	public int AnimationTable { get; private set; }
	public int FrameTable { get; private set; }
	public int PaletteTable { get; private set; }
	public int AnimationCount { get; private set; }
	public int FrameCount { get; private set; }
	public bool SheetPictures { get; private set; }
	public int PaletteCount { get; private set; }
	public int PaletteVariants { get; private set; }

	public SpriteBank(byte[] data)
	{
		Reload(data);
	}

	public void Reload(byte[] data)
	{
		Data = data ?? throw new ArgumentNullException(nameof(data));
		if (data.Length < 16) throw new System.IO.InvalidDataException("Sprite bank is shorter than its header.");
		uint sections = U32(0);
		if (sections < 3 || sections > 64)
			throw new System.IO.InvalidDataException($"Invalid sprite bank section count {sections}.");
		AnimationTable = (int)U32(4);
		FrameTable = (int)U32(8);
		PaletteTable = (int)U32(12);
		foreach (int offset in new[] { AnimationTable, FrameTable })
			if (offset < 16 || offset + 4 > data.Length)
				throw new System.IO.InvalidDataException(
					$"Sprite bank section offset 0x{offset:x} is outside the bank (0x{data.Length:x} bytes).");
		if (PaletteTable != 0 && (PaletteTable < 16 || PaletteTable + 4 > data.Length))
			throw new System.IO.InvalidDataException(
				$"Sprite bank palette section offset 0x{PaletteTable:x} is outside the bank (0x{data.Length:x} bytes).");
		// Only the low 6 bits count, so there are at most 63 animations.
		AnimationCount = U16(AnimationTable) & 0x3f;
		// The earliest animation record ends the table's entries.
		int end = AnimationCount == 0 ? 2 : int.MaxValue;
		for (int i = 0; i < AnimationCount; i++)
			end = Math.Min(end, U16(AnimationTable + 2 + i * 2));
		int alias = AnimationTable + (AnimationCount + 1) * 2;
		// The span is cut at the bank's end when a record offset points past it.
		FrameAliases = alias < AnimationTable + end
			? data.AsSpan(alias, Math.Min(AnimationTable + end, data.Length) - alias).ToArray()
			: [];
		int frameHeader = U16(FrameTable);
		// The low 9 bits give up to 511 frames; bit 15 marks pictures that are already in VRAM.
		FrameCount = frameHeader & 0x01ff;
		SheetPictures = (frameHeader & 0x8000) != 0;
		PaletteCount = PaletteTable == 0 ? 0 : U16(PaletteTable);
		PaletteVariants = PaletteTable == 0 ? 0 : U16(PaletteTable + 2);
	}

	public uint U32(int at)
	{
		if (at < 0 || at + 4 > Data.Length) throw Outside(at, 4);
		return BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan(at));
	}

	public ushort U16(int at)
	{
		if (at < 0 || at + 2 > Data.Length) throw Outside(at, 2);
		return BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(at));
	}

	public short S16(int at) => (short)U16(at);

	public byte U8(int at)
	{
		if (at < 0 || at >= Data.Length) throw Outside(at, 1);
		return Data[at];
	}

	public sbyte S8(int at) => (sbyte)U8(at);

	private System.IO.InvalidDataException Outside(int at, int size) =>
		new($"Sprite bank read of {size} bytes at 0x{at:x} is outside the bank (0x{Data.Length:x} bytes).");

	/// <summary>The offset of an animation's record in the bank.</summary>
	public int AnimationHeader(int animation)
	{
		if (animation < 0) throw new ArgumentOutOfRangeException(nameof(animation));
		// Long arithmetic keeps a large index from wrapping before the bounds check.
		long entry = AnimationTable + 2L + animation * 2L;
		if (entry > Data.Length - 2)
			throw new System.IO.InvalidDataException(
				$"Sprite animation table entry {animation} is outside the bank (0x{Data.Length:x} bytes).");
		int at = AnimationTable + U16((int)entry);
		if (at > Data.Length - 6) throw Outside(at, 6);
		return at;
	}

	/// <summary>One palette word of a palette and variant; variants follow each other in
	/// steps of the palette count.</summary>
	public ushort Color(int palette, int variant, int index)
	{
		if (palette < 0 || variant < 0 || index < 0) throw new ArgumentOutOfRangeException(nameof(variant));
		// The 4 bytes skip the count and variant halfwords, and each palette is 32 bytes. With 4
		// palettes, palette 1 of variant 2, index 3 is at PaletteTable + 4 + 9 * 32 + 6.
		return PaletteWord(PaletteTable + 4 + (palette + (long)variant * PaletteCount) * 32 + index * 2);
	}

	public ushort[] PaletteWords(int variant)
	{
		if (variant < 0) throw new ArgumentOutOfRangeException(nameof(variant));
		var words = new ushort[PaletteCount * 16];
		for (int i = 0; i < words.Length; i++)
			words[i] = PaletteWord(PaletteTable + 4 + (((long)variant * PaletteCount) * 16 + i) * 2);
		return words;
	}

	/// <summary>A half word of the loaded band: bank bytes first, then the following ones,
	/// then zeros.</summary>
	private ushort PaletteWord(long at)
	{
		if (at < 0) throw Outside((int)Math.Min(at, int.MaxValue), 2);
		byte low = PaletteByte(at);
		int high = PaletteByte(at + 1);
		return (ushort)(low | (high << 8));
	}

	public byte LoadedByte(long at)
	{
		if (at < 0) throw Outside((int)Math.Max(at, int.MinValue), 1);
		return PaletteByte(at);
	}

	public ushort LoadedU16(long at) => (ushort)(LoadedByte(at) | (LoadedByte(at + 1) << 8));

	private byte PaletteByte(long at)
	{
		// Reads past the bank continue into Following and then give zero, so palette reads never
		// fail beyond the end.
		if (at < Data.Length) return Data[at];
		long index = at - Data.Length;
		return index < Following.Length ? Following.Span[(int)index] : (byte)0;
	}

	/// <summary>A palette reader for a piece: when the sheet names a CLUT in VRAM, the words
	/// are read there; without one, from the bank's own palette section.</summary>
	private Func<int, ushort> Colors(int palette, int variant, SpriteSheet? sheet, List<(int x, int y, int width, int height)> reads, int count)
	{
		if (sheet?.Clut is not (int fieldX, int fieldY)) return index => Color(palette, variant, index);
		int x = fieldX + palette * 16, y = fieldY;
		if ((uint)y >= 512 || x < 0 || x >= 1024)
			throw new System.IO.InvalidDataException($"Sprite palette {palette} at VRAM ({x}, {y}) is outside the frame buffer.");
		// The read is clipped at the frame buffer's right edge; count is 256 entries for 8-bit
		// pieces and 16 for 4-bit ones.
		reads.Add((x, y, Math.Min(count, 1024 - x), 1));
		return index => Word(sheet.Vram, x + index, y);
	}

	/// <summary>A frame drawn into one image; frame 0 and frames without pieces are a 1x1
	/// image. Banks whose pictures are in VRAM need the field's sheet.</summary>
	public SpriteFrame Frame(int number, SpriteSheet? sheet = null, int variant = 0)
	{
		var empty = new (int, int, int)[8];
		if (number == 0)
			return new SpriteFrame { Number = 0, Left = 0, Top = 0, Image = new RgbaImage(1, 1), Pieces = [], Subgroups = empty };
		if (number < 1 || number > FrameCount)
			throw new System.IO.InvalidDataException(
				$"Sprite frame {number} is outside the bank's {FrameCount} frames.");
		if (variant < 0) throw new ArgumentOutOfRangeException(nameof(variant));
		if (SheetPictures && sheet is null)
			throw new System.IO.InvalidDataException(
				"This sprite bank's pictures are already in VRAM: its field VRAM and bank origin are required.");
		int table = FrameTable;
		// Frame numbers start at 1 because slot 0 of the table is the header halfword.
		int header = table + U16(table + number * 2);
		int first = U8(header);
		// Bit 7 of this byte selects 16-bit piece positions; the low 6 bits are the piece count.
		int count = first & 0x3f;
		if (count == 0)
			return new SpriteFrame { Number = number, Left = 0, Top = 0, Image = new RgbaImage(1, 1), Pieces = [], Subgroups = empty };
		// Packed frames have a 6-byte header and a 4-byte entry per piece; VRAM frames have a
		// 4-byte header and a 2-byte cell offset per piece. The piece records follow, so three
		// packed pieces start at header + 18.
		int at = header + (SheetPictures ? 4 + count * 2 : 6 + count * 4);
		// The subgroup offsets and angles the modifiers set.
		var state = new (int dx, int dy, int angle)[8];
		var images = new List<(int dx, int dy, RgbaImage image, int subgroup)>();
		int subgroup = 4;
		var reads = new List<(int x, int y, int width, int height)>();
		for (int i = 0; i < count; i++)
		{
			bool flipY = false;
			// The subgroup carries over to later pieces; the vertical flip is per piece.
			while ((U8(at) & 0x80) != 0)
			{
				int modifier = U8(at++);
				if ((modifier & 0x40) != 0)
				{
					subgroup = modifier & 7;
					if ((modifier & 0x20) != 0) { state[subgroup].dx = S8(at); state[subgroup].dy = S8(at + 1); at += 2; }
					// Without bit 0x10 the angle is reset to 0, even when the same subgroup had
					// one before.
					state[subgroup].angle = (modifier & 0x10) != 0 ? U8(at++) : 0;
				}
				else
				{
					flipY = (modifier & 4) != 0;
					// Bits 1 and 2 each carry one byte that only the render parts keep, so it is
					// skipped here to stay in step.
					if ((modifier & 1) != 0) at++;
					if ((modifier & 2) != 0) at++;
				}
			}
			int flags = U8(at);
			var image = SheetPictures
				? SheetPiece(header, i, flags, sheet!, variant, reads)
				: PackedPiece(header, i, flags, variant, sheet, reads);
			if ((flags & 0x40) != 0) image = image.FlippedX();
			if (flipY) image = image.FlippedY();
			int x, y;
			if ((first & 0x80) != 0)
			{
				x = S16(at + 1);
				y = S16(at + 3);
				at += 5;
			}
			else
			{
				x = S8(at + 1);
				y = S8(at + 2);
				at += 3;
			}
			images.Add((x, y, image, subgroup));
		}
		// The frame builder turns each piece about its origin before fixing the extents.
		var pieces = new List<SpritePiece>(images.Count);
		// Offsets and angles are applied only after every piece is read, so a subgroup's last
		// modifier in the frame also moves and turns the pieces read before it.
		foreach (var (pieceX, pieceY, pieceImage, pieceGroup) in images)
		{
			int pivotX = pieceX, pivotY = pieceY;
			var source = pieceImage;
			var (sdx, sdy, angle) = state[pieceGroup];
			if (angle != 0)
				(source, pivotX, pivotY) = Rotate(source, pivotX, pivotY, angle);
			pieces.Add(new SpritePiece(pivotX + sdx, pivotY + sdy, source, pieceGroup));
		}
		// The image spans the pieces' bounding box, starting at Left/Top.
		int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
		foreach (var part in pieces)
		{
			left = Math.Min(left, part.X);
			top = Math.Min(top, part.Y);
			right = Math.Max(right, part.X + part.Image.Width);
			bottom = Math.Max(bottom, part.Y + part.Image.Height);
		}
		// Pieces at (-8, -16) of 16 x 16 and (0, 0) of 8 x 8 give Left -8, Top -16 and a 16 x 24
		// image.
		var image_ = new RgbaImage(right - left, bottom - top);
		foreach (var part in pieces)
			image_.PaintOpaque(part.Image, part.X - left, part.Y - top);
		return new SpriteFrame { Number = number, Left = left, Top = top, Image = image_, Pieces = pieces, SourceExtent = U8(header + 1), SourceHeight = U8(header + 3), Subgroups = state, Reads = reads };
	}

	/// <summary>A frame's extent and height bytes from its header.</summary>
	public (int width, int height) FrameExtent(int number)
	{
		int slot = FrameTable + U16(FrameTable + number * 2);
		return (U8(slot + 1), U8(slot + 3));
	}

	/// <summary>The subgroup offsets and angles a frame's modifiers set, without drawing it.</summary>
	public (int dx, int dy, int angle)[] Subgroups(int number)
	{
		var state = new (int dx, int dy, int angle)[8];
		// Numbers outside the bank give all-zero state instead of failing.
		if (number < 1 || number > FrameCount) return state;
		int header = FrameTable + U16(FrameTable + number * 2);
		int count = U8(header) & 0x3f;
		int at = header + (SheetPictures ? 4 + count * 2 : 6 + count * 4);
		for (int i = 0; i < count; i++)
		{
			while ((U8(at) & 0x80) != 0)
			{
				int modifier = U8(at++);
				if ((modifier & 0x40) != 0)
				{
					int subgroup = modifier & 7;
					if ((modifier & 0x20) != 0) { state[subgroup].dx = S8(at); state[subgroup].dy = S8(at + 1); at += 2; }
					state[subgroup].angle = (modifier & 0x10) != 0 ? U8(at++) : 0;
				}
				else
				{
					if ((modifier & 1) != 0) at++;
					if ((modifier & 2) != 0) at++;
				}
			}
			// This must step exactly as Frame does (3 bytes, or 5 with 16-bit positions), or later
			// modifiers are read from the wrong bytes.
			at += (U8(header) & 0x80) != 0 ? 5 : 3;
		}
		return state;
	}

	/// <summary>A piece whose 4- or 8-bit pixels are packed in the bank, drawn through the
	/// palette its flags name.</summary>
	private RgbaImage PackedPiece(int frame, int piece, int flags, int variant, SpriteSheet? sheet, List<(int, int, int, int)> reads)
	{
		int entry = FrameTable + U16(frame + 6 + piece * 4) * 4;
		int width = U8(entry), height = U8(entry + 1);
		// Bit 0 set means 8-bit pixels; clear means 4-bit.
		int bits = U16(entry + 2) & 1;
		var image = new RgbaImage(width, height);
		int cell = entry + 4;
		// 4-bit pictures pack two pixels per byte, rounded up, so a 5 x 3 piece needs 8 bytes.
		if (cell + (bits == 1 ? width * height : (width * height + 1) / 2) > Data.Length)
			throw Outside(cell, width * height);
		var color = Colors(flags & 0x0f, variant, sheet, reads, bits == 1 ? 256 : 16);
		for (int at = 0; at < width * height; at++)
		{
			// In 4-bit pictures the even pixel is the low nibble.
			int index = bits == 1 ? Data[cell + at] : Data[cell + at / 2] >> (at % 2 * 4) & 0xf;
			PsxVram.Color(color(index), image.Pixels.AsSpan(at * 4, 4));
		}
		return image;
	}

	/// <summary>A piece read from VRAM: its page comes from the extended cell record, the
	/// sheet's page table or the sheet's origin; the pixel coordinates wrap at 256 within the
	/// page.</summary>
	private RgbaImage SheetPiece(int frame, int piece, int flags, SpriteSheet sheet, int variant, List<(int, int, int, int)> reads)
	{
		int cell = FrameTable + U16(frame + 4 + piece * 2);
		int low = U8(cell);
		bool extended = (low & 0x10) != 0;
		// An extended record has a 16-bit first field, so every later field moves one byte on.
		if (extended) { low = U8(cell) | (U8(cell + 1) << 8); cell++; }
		int d1 = U8(cell + 1), d2 = U8(cell + 2), width = U8(cell + 3), height = U8(cell + 4);
		// A VRAM word holds 2 pixels of 8 bits or 4 of 4 bits.
		int bits = low & 1, divisor = bits == 1 ? 2 : 4, shift = bits == 1 ? 8 : 4;
		int rowX, rowY;
		System.Func<int, ushort> color;
		if (extended)
		{
			// The extended record holds the page block and the CLUT position itself.
			int block = low >> 1 & 7;
			// The block picks one of eight pages: X is 768 + 64 per step of its low two bits, and
			// Y is 0 or 256. Block 5 gives (832, 256).
			rowX = 768 + (block & 3) * 64;
			rowY = (block >> 2) * 256;
			int lut = low >> 1 & 0xf0;
			// The CLUT X is a multiple of 16 taken from bits 5 to 8, and its row lies from 460 to
			// 475.
			int row = (low >> 9 & 0xf) + 460;
			color = index => Word(sheet.Vram, lut + index, row);
			reads.Add((lut, row, Math.Min(bits == 1 ? 256 : 16, 1024 - lut), 1));
		}
		else if (sheet.Pages is not null)
		{
			// Slot 0 is the sheet's own origin; other slots come from its page table.
			int block = (low & 0xe) >> 1;
			(int X, int Y) page;
			if (block == 0) page = sheet.Origin;
			else if (!sheet.Pages.TryGetValue(block, out page))
				throw new System.IO.InvalidDataException(
					$"Sprite sheet page {block} has no entry in its actor page table.");
			if ((page.Y & ~511) != 0) throw new System.IO.InvalidDataException("Sprite page table row is outside VRAM.");
			rowX = page.X & 1023 & ~63;
			// page.Y is below 512 here, so this gives the page row band, 0 or 256.
			rowY = page.Y & 256;
			d1 = d1 + ((page.X & 63) >> 2) & 255;
			d2 = d2 + (page.Y & 255) & 255;
			color = Colors(flags & 0x0f, variant, sheet, reads, bits == 1 ? 256 : 16);
		}
		else
		{
			rowX = (sheet.Origin.X + ((low & 0xe) << 5)) & 1023 & ~63;
			rowY = sheet.Origin.Y & ~255;
			d1 = d1 + ((sheet.Origin.X & 63) >> (bits == 1 ? 1 : 2)) & 255;
			d2 = d2 + (sheet.Origin.Y & 255) & 255;
			color = Colors(flags & 0x0f, variant, sheet, reads, bits == 1 ? 256 : 16);
		}
		// A rectangle within the page is recorded as read once; one crossing it records the
		// whole page.
		int perRow = 256 / divisor;
		if (d1 + width <= 256 && d2 + height <= 256)
			reads.Add((rowX + d1 / divisor, rowY + d2, (d1 + width + divisor - 1) / divisor - d1 / divisor, height));
		else
			reads.Add((rowX, rowY, Math.Min(perRow, 1024 - rowX), Math.Min(256, 512 - rowY)));
		var image = new RgbaImage(width, height);
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				// Both coordinate dimensions wrap at 256.
				int dx = (d1 + x) & 255, dy = (d2 + y) & 255;
				ushort word = Word(sheet.Vram, rowX + dx / divisor, rowY + dy);
				// The pixel sits dx % divisor fields into the word, and each field is shift bits
				// wide.
				int index = (word >> (dx % divisor * shift)) & ((1 << shift) - 1);
				PsxVram.Color(color(index), image.Pixels.AsSpan((y * width + x) * 4, 4));
			}
		return image;
	}

	/// <summary>A VRAM word; reads outside the frame buffer fail.</summary>
	private static ushort Word(PsxVram vram, int x, int y)
	{
		if ((uint)x >= 1024 || (uint)y >= 512)
			throw new System.IO.InvalidDataException($"Sprite sheet read of VRAM word ({x}, {y}) is outside the frame buffer.");
		return vram[x, y];
	}

	/// <summary>An image turned by angle/256 of a full turn about the origin, filled back
	/// through the inverse rotation; returns the turned image and its top-left.</summary>
	private static (RgbaImage image, int left, int top) Rotate(RgbaImage image, int x, int y, int angle)
	{
		// 256 steps make a full turn, so 64 is a quarter turn.
		double radians = angle * 2 * System.Math.PI / 256;
		double cos = System.Math.Cos(radians), sin = System.Math.Sin(radians);
		double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
		foreach (double corner_x in new[] { x, x + image.Width })
			foreach (double corner_y in new[] { y, y + image.Height })
			{
				double rx = cos * corner_x - sin * corner_y, ry = sin * corner_x + cos * corner_y;
				minX = System.Math.Min(minX, rx);
				maxX = System.Math.Max(maxX, rx);
				minY = System.Math.Min(minY, ry);
				maxY = System.Math.Max(maxY, ry);
			}
		// The small bias keeps corners that land exactly on integers from adding an extra row or
		// column.
		int left = (int)System.Math.Floor(minX + 1e-8), top = (int)System.Math.Floor(minY + 1e-8);
		int right = (int)System.Math.Ceiling(maxX - 1e-8), bottom = (int)System.Math.Ceiling(maxY - 1e-8);
		var rotated = new RgbaImage(right - left, bottom - top);
		for (int ty = 0; ty < rotated.Height; ty++)
			for (int tx = 0; tx < rotated.Width; tx++)
			{
				// Each target pixel centre is mapped back through the inverse rotation. Targets
				// that fall outside the source stay as created.
				double fx = tx + 0.5 + left, fy = ty + 0.5 + top;
				double sx = cos * fx + sin * fy - x, sy = -sin * fx + cos * fy - y;
				int source_x = (int)System.Math.Floor(sx), source_y = (int)System.Math.Floor(sy);
				if (source_x >= 0 && source_y >= 0 && source_x < image.Width && source_y < image.Height)
					System.Buffer.BlockCopy(image.Pixels, (source_y * image.Width + source_x) * 4,
						rotated.Pixels, (ty * rotated.Width + tx) * 4, 4);
			}
		return (rotated, left, top);
	}

	/// <summary>Builds a frame's parts into a render buffer and collects the VRAM uploads the
	/// frame's textures need, last added first. Returns the piece count, or -1 for a number
	/// above this bank's frame count, with the height and ground extent.</summary>
	public int BuildParts(int frame, System.Span<byte> parts, SpritePlace place, int semi, uint colour,
		int scale, bool palettes, int variant, IReadOnlyDictionary<int, (int X, int Y)>? pages, List<SpriteUpload> uploads,
		out int height, out int extent, System.Func<byte[]>? subgroups = null)
	{
		// The CLUT word holds X / 16 in the low 6 bits and the row from bit 6 up. X 256 on row 480
		// gives 480 << 6 | 16.
		ushort Clut(int by, int dx) => (ushort)((dx << 6) | ((by >> 4) & 0x3f));
		// Page word fields: depth in bits 7 and 8, blend mode in bits 5 and 6, X / 64 in bits 0 to
		// 3, Y bit 8 in bit 4 and Y bit 9 in bit 11.
		ushort Page(int tp, int abr, int dz, int ep) =>
			(ushort)(((tp & 3) << 7) | ((abr & 3) << 5) | ((ep & 0x100) >> 4) | ((dz & 0x3ff) >> 6) | ((ep & 0x200) << 2));
		height = extent = 0;
		int frames = U16(FrameTable) & 0x1ff;
		if (frame > frames) return -1;
		var frameUploads = new List<SpriteUpload>();
		if (palettes && PaletteCount != 0)
			frameUploads.Add(new(place.Clut.X, place.Clut.Y, PaletteCount * 16, 1, PaletteWords(variant)));
		// Frame 0 is the empty frame: it has no pieces, but the palette is still uploaded.
		if (frame == 0) { uploads.AddRange(frameUploads); return 0; }
		int header = FrameTable + U16(FrameTable + frame * 2);
		int first = U8(header), count = first & 0x3f;
		height = PsxMath.Scale12(U8(header + 3), scale);
		extent = PsxMath.Scale12(U8(header + 1), scale);
		int originX = place.Origin.X, originY = place.Origin.Y;
		bool sheet = SheetPictures;
		int at = header + (sheet ? 4 + count * 2 : 6 + count * 4);
		int subgroup = 4;
		for (int i = 0; i < count; i++)
		{
			var part = parts.Slice(i * PartSize, PartSize);
			// Bit 5, the vertical flip, is cleared so that only this piece's modifiers can set it.
			uint flags = BinaryPrimitives.ReadUInt32LittleEndian(part[20..]) & ~0x20u;
			// The two extra bytes are reset per piece, because modifiers only write them when
			// present.
			part[8] = 0;
			part[9] = 0;
			for (;;)
			{
				int modifier = U8(at);
				if ((modifier & 0x80) == 0) break;
				at++;
				if ((modifier & 0x40) != 0)
				{
					subgroup = modifier & 7;
					// The subgroup's offset bytes and rotation go into the caller's cache.
					var cache = subgroups?.Invoke();
					if ((modifier & 0x20) != 0)
					{
						// Each subgroup owns 8 cache bytes: the two offset bytes at 0 and 1 and
						// the rotation at 6. The rotation is the angle times 16, so 256 steps
						// become 4096 per turn. It is written as 0 when no angle is given,
						// matching Frame.
						if (cache is not null) { cache[subgroup * 8] = U8(at); cache[subgroup * 8 + 1] = U8(at + 1); }
						at += 2;
					}
					int rotation = 0;
					if ((modifier & 0x10) != 0) rotation = U8(at++) << 4;
					if (cache is not null) BinaryPrimitives.WriteInt16LittleEndian(cache.AsSpan(subgroup * 8 + 6), (short)rotation);
				}
				else
				{
					if ((modifier & 4) != 0) flags |= 0x20;
					if ((modifier & 1) != 0) part[8] = U8(at++);
					if ((modifier & 2) != 0) part[9] = U8(at++);
				}
			}
			// The low 4 bits name the palette. Bits 4 and 5 hold the blend mode plus one, so 0
			// means none. Bit 6 becomes flag bit 4.
			int navigation = U8(at), semidrawn = (navigation >> 4) & 3, palette = navigation & 15;
			BinaryPrimitives.WriteUInt32LittleEndian(part[16..], colour);
			if (semidrawn != 0 || semi != 0)
			{
				part[19] |= 0x02;
				// The piece's own mode wins over the caller's semi.
				semidrawn = semidrawn != 0 ? semidrawn - 1 : semi - 1;
			}
			int u, v, width, h;
			ushort tpage, clut;
			if (!sheet)
			{
				int picture = header + 6 + i * 4;
				int xy = U16(picture + 2), dx = xy & 0x1f, dy = xy >> 5 & 0x3f;
				int cell = FrameTable + U16(picture) * 4;
				int abr16 = U16(cell + 2) & 1;
				// The width in VRAM words: a 32-pixel 4-bit picture is 8 words.
				int width0 = abr16 == 1 ? U8(cell) >> 1 : U8(cell) >> 2;
				u = abr16 == 1 ? (originX & 63) * 2 + dx * 2 : (originX & 63) * 4 + dx * 4;
				v = dy + (originY & 0xff);
				width = U8(cell);
				h = U8(cell + 1);
				tpage = Page(abr16, semidrawn, originX, originY);
				clut = Clut(place.Clut.X + palette * 16, place.Clut.Y);
				var words = new ushort[width0 * U8(cell + 1)];
				if (cell + 4 + words.Length * 2 > Data.Length)
					throw new System.IO.InvalidDataException(
						$"Sprite frame {frame} piece {i}: its {width0} x {U8(cell + 1)} words leave the set.");
				for (int w = 0; w < words.Length; w++) words[w] = U16(cell + 4 + w * 2);
				frameUploads.Add(new((short)(originX + dx), (short)(originY + dy), width0, U8(cell + 1), words));
				flags = (flags & ~0x8u) | ((uint)abr16 << 3);
			}
			else
			{
				int cellEntry = FrameTable + U16(header + 4 + i * 2);
				int low = U8(cellEntry), abr16 = low & 1;
				flags = (flags & ~0x8u) | ((uint)abr16 << 3);
				int cellX = (place.Origin.X & 63) >> (abr16 == 1 ? 1 : 2), cellY = originY & 0xff;
				if ((low & 0x10) != 0)
				{
					// The extended record holds the page block and the CLUT position itself.
					cellEntry++;
					low |= U8(cellEntry) << 8;
					int block = (low >> 1) & 7;
					tpage = Page(low & 1, semidrawn, 768 + (block & 3) * 64, (block >> 2) * 256);
					clut = Clut((low >> 1) & 0xf0, ((low >> 9) & 0xf) + 460);
				}
				else
				{
					if (pages is not null)
					{
						int block = (low >> 1) & 7;
						if (!pages.TryGetValue(block, out var page))
							throw new System.IO.InvalidDataException(
								$"Sprite sheet page {block} has no entry in its actor page table.");
						cellY = page.Y & 0xff;
						cellX = (page.X & 63) >> 2;
						tpage = (ushort)((abr16 << 7) | ((semidrawn & 3) << 5) | ((page.Y & 256) >> 4)
							| ((page.X & 1023) >> 6) | ((page.Y & 512) << 2));
					}
					else
						tpage = (ushort)((abr16 << 7) | ((semidrawn & 3) << 5) | ((originY & 256) >> 4)
							| (((place.Origin.X + ((low << 5) & 448)) & 1023) >> 6) | ((originY & 512) << 2));
					clut = (ushort)((place.Clut.Y << 6) | (((place.Clut.X + (palette << 4)) >> 4) & 0x3f));
				}
				u = cellX + U8(cellEntry + 1);
				v = cellY + U8(cellEntry + 2);
				width = U8(cellEntry + 3);
				h = U8(cellEntry + 4);
			}
			flags = (flags & ~7u) | (uint)subgroup;
			flags = (flags & ~0x10u) | ((uint)(navigation >> 2) & 0x10);
			BinaryPrimitives.WriteUInt32LittleEndian(part[20..], flags);
			part[4] = (byte)u;
			part[5] = (byte)v;
			part[6] = (byte)width;
			part[7] = (byte)h;
			BinaryPrimitives.WriteUInt16LittleEndian(part[10..], tpage);
			BinaryPrimitives.WriteUInt16LittleEndian(part[12..], clut);
			if ((first & 0x80) != 0)
			{
				// The low byte is unsigned and the high byte signed. Two bytes here plus the three
				// below step past the 5-byte record.
				BinaryPrimitives.WriteInt16LittleEndian(part, (short)(U8(at + 1) | (S8(at + 2) << 8)));
				BinaryPrimitives.WriteInt16LittleEndian(part[2..], (short)(U8(at + 3) | (S8(at + 4) << 8)));
				at += 2;
			}
			else
			{
				BinaryPrimitives.WriteInt16LittleEndian(part, S8(at + 1));
				BinaryPrimitives.WriteInt16LittleEndian(part[2..], S8(at + 2));
			}
			at += 3;
		}
		// The frame's own upload is added last, so it comes first once reversed.
		if (!sheet)
			frameUploads.Add(new((short)originX, (short)originY, U8(header + 4), U8(header + 5), null));
		// Reversed, the order is the frame's own upload, then the pieces' pictures from last to
		// first, then the palette.
		for (int i = frameUploads.Count - 1; i >= 0; i--) uploads.Add(frameUploads[i]);
		return count;
	}
}
