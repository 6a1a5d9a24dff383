/*
 * Holds a 1024x512 array of 16-bit words, where word (x, y) sits at index y * 1024 + x. It offers
 * rectangle writes, reads, copies, wrapping moves and fills, and raises Written for each non-empty
 * rectangle it changes. Write, Read, Copy and DecodeDirect throw for rectangles outside the
 * buffer. Move and the 64-aligned branch of Fill instead wrap coordinates with the masks 0x3FF and
 * 0x1FF and report the wrapped area as up to four rectangles. Upload places a TIM's CLUT and pixel
 * block through Write. DecodePage turns the 4-, 8- or 15-bit texels of one 256x256 page into
 * RgbaImage pixels, and DecodeSpan cuts a wider picture into page-sized pieces and pastes them
 * side by side.
 */
using System.Buffers.Binary;

namespace Bramezo.Disc;

// The two-dimensional 1024x512, 16-bit VRAM shared by GPU, textures and MDEC.
public sealed class PsxVram
{
    public const int Width = 1024, Height = 512;

    // The complete frame buffer.
    public ushort[] Words { get; }

    /// <summary>
    /// A new buffer starts all zero, which Color and DecodePage turn into fully transparent pixels.
    /// </summary>
    public PsxVram() => Words = new ushort[Width * Height];

    /// <summary>
    /// Wraps the given array without copying it; Clone passes it a fresh copy.
    /// </summary>
    private PsxVram(ushort[] words) => Words = words;

    // A copy of the frame buffer.
    public PsxVram Clone() => new((ushort[])Words.Clone());

    /// <summary>
    /// Uses the same row-major layout; only the final index is checked, against the array's length,
    /// not x against Width.
    /// </summary>
    public ushort this[int x, int y] => Words[y * Width + x];

    /// <summary>
    /// Raised with (x, y, width, height) after the words are already in place.
    /// </summary>
    public event Action<int, int, int, int>? Written;

    private void Changed(int x, int y, int width, int height)
    {
        // Write with a zero width or height, or a clipped piece of no size, reports nothing.
        if (width > 0 && height > 0)
            Written?.Invoke(x, y, width, height);
    }

    public void Write(int x, int y, int width, int height, ReadOnlySpan<ushort> words)
    {
        // The check is on the end edges, so a rectangle ending exactly at column 1024 or row 512
        // passes, and one word further throws.
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) leaves the frame buffer.");
        // The source is packed row after row with no stride, width words per row; words past width
        // * height are ignored.
        if (words.Length < width * height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) has only {words.Length} words.");
        for (int row = 0; row < height; row++)
            words.Slice(row * width, width).CopyTo(Words.AsSpan((y + row) * Width + x));
        Changed(x, y, width, height);
    }

    public ushort[] Read(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM read ({x},{y},{width},{height}) leaves the frame buffer.");
        // The result is packed the same way: row r of the rectangle starts at words[r * width].
        var words = new ushort[width * height];
        for (int row = 0; row < height; row++)
            Array.Copy(Words, (y + row) * Width + x, words, row * width, width);
        return words;
    }

    // A VRAM-to-VRAM move, which wraps on the frame buffer like every GPU
    // coordinate does.
    public void Move(int sx, int sy, int width, int height, int dx, int dy)
    {
        // The (short) casts look only at the low 16 bits, so a width of 0x10000 also counts as
        // zero.
        if ((short)width == 0 || (short)height == 0)
            return; // A zero on either axis moves nothing.
        // Sizes are reduced to 1..1024 and 1..512. Width 1024 stays 1024, 1025 becomes 1, and
        // 0x10400 becomes 1024.
        width = ((width - 1) & 0x3FF) + 1;
        height = ((height - 1) & 0x1FF) + 1;
        // The whole source is gathered first, so overlapping rectangles read the old words rather
        // than ones this move has just written.
        var words = new ushort[width * height];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                words[row * width + column] = Words[((sy + row) & 0x1FF) * Width + ((sx + column) & 0x3FF)];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                Words[((dy + row) & 0x1FF) * Width + ((dx + column) & 0x3FF)] = words[row * width + column];
        // Only the destination corner is masked, so the reported rectangle may run past the right
        // or bottom edge; ChangedWrapped splits it.
        ChangedWrapped(dx & 0x3FF, dy & 0x1FF, width, height);
    }

    /// <summary>
    /// Splits a rectangle that starts inside the buffer into at most four pieces: the in-range
    /// part, the part wrapped to column 0, the part wrapped to row 0, and the corner at (0, 0). For
    /// example, x 1000 with width 50 gives (1000, y, 24, h) and (0, y, 26, h). One wrap is enough
    /// only while width &lt;= 1024 and height &lt;= 512, which Move and Fill keep.
    /// </summary>
    private void ChangedWrapped(int x, int y, int width, int height)
    {
        Changed(x, y, Math.Min(width, Width - x), Math.Min(height, Height - y));
        if (x + width > Width)
            Changed(0, y, x + width - Width, Math.Min(height, Height - y));
        if (y + height > Height)
            Changed(x, 0, Math.Min(width, Width - x), y + height - Height);
        if (x + width > Width && y + height > Height)
            Changed(0, 0, x + width - Width, y + height - Height);
    }

    // The rasterizer's fill, which does NOT clip to the draw area: a fill
    // whose X and width are both multiples of 64 wraps on the frame buffer,
    // anything else is clipped to it. A fill clears the mask bit with the rest.
    public void Fill(int x, int y, int width, int height, int red, int green, int blue)
    {
        // The low 16 bits are read as signed, so negative sizes become 0; widths are capped at
        // 1023 and heights at 511.
        width = Math.Clamp((int)(short)width, 0, 0x3FF);
        height = Math.Clamp((int)(short)height, 0, 0x1FF);
        // Each channel keeps its top five bits: red in bits 0-4, green in 5-9, blue in 10-14, and
        // bit 15 is left 0. For example, (255, 128, 8) gives 31 | 16 << 5 | 1 << 10 = 0x061F.
        ushort pixel = (ushort)((red & 0xFF) >> 3 | (green & 0xFF) >> 3 << 5 | (blue & 0xFF) >> 3 << 10);
        // A width of 0 also takes this branch, and then nothing is written or reported.
        if ((x & 0x3F) == 0 && (width & 0x3F) == 0)
        {
            // x is already 64-aligned here, so the mask only drops bits above column 1023.
            x &= 0x3F0;
            y &= 0x1FF;
            width = ((width & 0x3FF) + 0x0F) / 16 * 16;
            height &= 0x1FF;
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    Words[((y + row) & 0x1FF) * Width + ((x + column) & 0x3FF)] = pixel;
            ChangedWrapped(x, y, width, height);
            return;
        }
        // Shifting left and then arithmetically right by 21 sign-extends the low 11 bits, so x
        // 0x7FF becomes -1 and 0x400 becomes -1024. Negative corners are then clipped.
        int left = x << 21 >> 21, top = y << 21 >> 21;
        int fromX = Math.Max(left, 0), fromY = Math.Max(top, 0);
        // This is the intersection with the buffer. For example, left -10 with width 30 fills
        // columns 0 to 19.
        int toX = Math.Min(left + width, Width), toY = Math.Min(top + height, Height);
        // A fill wholly outside the buffer, or of zero size, writes and reports nothing.
        if (toX <= fromX || toY <= fromY)
            return;
        for (int row = fromY; row < toY; row++)
            Words.AsSpan(row * Width + fromX, toX - fromX).Fill(pixel);
        Changed(fromX, fromY, toX - fromX, toY - fromY);
    }

    /// <summary>
    /// This is the byte form of Write. Each word is read little-endian from two consecutive bytes,
    /// packed with width * 2 bytes per row, and the bounds rules are the same as in the ushort
    /// overload.
    /// </summary>
    public void Write(int x, int y, int width, int height, ReadOnlySpan<byte> words)
    {
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) leaves the frame buffer.");
        if (words.Length < width * height * 2)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) has only {words.Length} bytes.");
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                Words[(y + row) * Width + x + column] = BinaryPrimitives.ReadUInt16LittleEndian(words.Slice((row * width + column) * 2));
        Changed(x, y, width, height);
    }

    /// <summary>
    /// Unlike Move, this copy does not wrap: any rectangle that leaves the buffer throws, and a
    /// zero size copies nothing. Going through a scratch array keeps overlapping copies reading the
    /// source as it was before the call.
    /// </summary>
    public void Copy(int sx, int sy, int width, int height, int dx, int dy)
    {
        if (sx < 0 || sy < 0 || dx < 0 || dy < 0 || sx + width > Width || dx + width > Width
            || sy + height > Height || dy + height > Height)
            throw new InvalidDataException($"VRAM copy ({sx},{sy},{width},{height})->({dx},{dy}) leaves the frame buffer.");
        var words = new ushort[width * height];
        for (int row = 0; row < height; row++)
            Array.Copy(Words, (sy + row) * Width + sx, words, row * width, width);
        for (int row = 0; row < height; row++)
            Array.Copy(words, row * width, Words, (dy + row) * Width + dx, width);
        Changed(dx, dy, width, height);
    }

    /// <summary>Uploads a TIM and returns the rectangles changed, the pixels
    /// first. The overrides move the pixels or the CLUT, or resize the CLUT.</summary>
    public IReadOnlyList<(int X, int Y, int W, int H)> Upload(
        PsxTim tim, (int X, int Y)? pixelsAt = null, (int X, int Y)? clutAt = null, (int W, int H)? clutSize = null)
    {
        // The pixel rectangle is inserted at index 0 once the CLUT entry is added, so the pixel
        // rectangle comes first and any CLUT rectangle second.
        var changed = new List<(int, int, int, int)>();
        if (tim.Clut is { } palette)
        {
            // Each override applies on its own; a missing one falls back to the position or size
            // stored in the TIM.
            var (x, y) = clutAt ?? (palette.X, palette.Y);
            var (width, height) = clutSize ?? (palette.Width, palette.Height);
            // A CLUT larger than the stored block is refused.
            if (width * height > palette.Width * palette.Height)
                throw new InvalidDataException($"TIM CLUT upload {width}x{height} exceeds the stored {palette.Width}x{palette.Height} block.");
            // Write takes the first width * height words of the stored block, so a smaller
            // override size uploads a prefix of the palette.
            Write(x, y, width, height, palette.Words.Span);
            changed.Add((x, y, width, height));
        }
        var pixels = tim.Pixels;
        var (px, py) = pixelsAt ?? (pixels.X, pixels.Y);
        // The pixel block's size is never overridden; only its corner can move.
        Write(px, py, pixels.Width, pixels.Height, pixels.Words.Span);
        changed.Insert(0, (px, py, pixels.Width, pixels.Height));
        return changed;
    }

    // MDEC output for one 24-bit colour, each channel rounded to five bits,
    // with the STP bit on request.
    public static ushort MdecWord(byte red, byte green, byte blue, bool stp = false)
    {
        // Rounds to the nearest five-bit value, so 100 gives (104 >> 3) = 13. The cap at 31 is
        // needed because inputs 252 to 255 would otherwise give 32.
        static int Five(byte channel) => Math.Min(31, (channel + 4) >> 3);
        return (ushort)(Five(red) | Five(green) << 5 | Five(blue) << 10 | (stp ? 0x8000 : 0));
    }

    /// <summary>
    /// Widens each channel by * 255 / 31, so 31 becomes 255 and 16 becomes 131. Alpha is 0 only for
    /// the all-zero word. A word with bit 15 set comes out as 128 only with semiTransparent, so
    /// 0x8000 is black and never fully transparent. rgba needs at least four bytes.
    /// </summary>
    public static void Color(ushort word, Span<byte> rgba, bool semiTransparent = false)
    {
        rgba[0] = (byte)(((word >> 0) & 0x1F) * 255 / 31);
        rgba[1] = (byte)(((word >> 5) & 0x1F) * 255 / 31);
        rgba[2] = (byte)(((word >> 10) & 0x1F) * 255 / 31);
        rgba[3] = word == 0 ? (byte)0 : semiTransparent && (word & 0x8000) != 0 ? (byte)128 : (byte)255;
    }

    // One texture page. A zero word is transparent; with `semiTransparent`,
    // texels whose STP bit is set come out half transparent.
    public RgbaImage DecodePage(
        int status, int clut, int u = 0, int v = 0,
        int width = 256, int height = 256, bool semiTransparent = false)
    {
        // u and v are relative to the page, and the whole rectangle must lie inside its 256x256
        // area.
        if (u < 0 || v < 0 || width < 1 || height < 1 || u + width > 256 || v + height > 256)
            throw new InvalidDataException($"Texture rectangle ({u},{v},{width},{height}) leaves its 256x256 page.");
        // Bits 0-3 of status pick the page column in steps of 64 words and bit 4 picks row 0 or
        // 256. Bits 7-8 give the depth: 0 is four-bit, 1 is eight-bit, and any other value is
        // direct.
        int xBase = (status & 0x0F) * 64, yBase = (status >> 4 & 1) * 256;
        int color = status >> 7 & 3;
        // Only the paletted depths need a CLUT row inside VRAM.
        int clutX = (clut & 0x3F) * 16, clutY = clut >> 6 & 0x3FF;
        if (color < 2 && clutY >= Height)
            throw new InvalidDataException($"CLUT {clut:#06x} row {clutY} is outside VRAM.");
        var image = new RgbaImage(width, height);
        var pixels = image.Pixels;
        if (color < 2)
        {
            // Four-bit texels pack four to a word and eight-bit texels two, lowest bits first.
            int texelsPerWord = color == 0 ? 4 : 2;
            int bits = color == 0 ? 4 : 8;
            int mask = (1 << bits) - 1;
            // Palette entries past the right edge of VRAM decode as opaque black.
            int feasible = Math.Min(1 << bits, Width - clutX);
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    int u0 = u + column;
                    int wordX = xBase + u0 / texelsPerWord;
                    // A page near the right edge plus a large u can pass column 1023; that throws
                    // instead of wrapping.
                    if (wordX >= Width)
                        throw new InvalidDataException($"Texture page {status:#06x} reads past VRAM column {Width}.");
                    // The shift is u0 % texelsPerWord * bits. For four-bit texels, u0 = 6 reads
                    // bits 8-11 of word xBase + 1.
                    int index = Words[(yBase + v + row) * Width + wordX] >> u0 % texelsPerWord * bits & mask;
                    var pixel = pixels.AsSpan((row * width + column) * 4, 4);
                    if (index < feasible)
                        Color(Words[clutY * Width + clutX + index], pixel, semiTransparent);
                    else
                    {
                        pixel[0] = pixel[1] = pixel[2] = 0;
                        pixel[3] = 255;
                    }
                }
        }
        else
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    // Direct texels use one word each and pass through Color unchanged, so a zero
                    // word is transparent here as well.
                    int value = xBase + u + column;
                    if (value >= Width)
                        throw new InvalidDataException($"Texture page {status:#06x} reads past VRAM column {Width}.");
                    Color(Words[(yBase + v + row) * Width + value], pixels.AsSpan((row * width + column) * 4, 4), semiTransparent);
                }
        return image;
    }

    // A global, visible picture: textured quads and overlays address VRAM
    // directly, in pixels, not through a texture page.
    public RgbaImage DecodeSpan(int x, int y, int texels, int height, int depth, int clut)
    {
        if (depth is < 0 or > 2)
            throw new InvalidDataException($"Picture depth {depth} is not 4, 8 or 16 bit.");
        // Depths 0, 1 and 2 give 4, 2 and 1 texels per VRAM word.
        int perWord = 4 >> depth;
        // The width in words is the texel count rounded up by perWord. The picture may not cross a
        // 256-row boundary, because each piece is decoded from a single page row.
        if (texels < 1 || height < 1 || x < 0 || y < 0
            || x + (texels + perWord - 1) / perWord > Width || y % 256 + height > 256 || y + height > Height)
            throw new InvalidDataException($"Picture of {texels}x{height} texels at VRAM ({x},{y}) leaves VRAM or crosses a texture-page row.");
        var image = new RgbaImage(texels, height);
        int done = 0;
        // Each pass decodes up to the end of the current page. For example, with 8-bit texels, x
        // 60 and 300 texels, the first piece starts at page u 120 and takes 136 texels. The next
        // starts at word 128, a new page at u 0, for the remaining 164.
        while (done < texels)
        {
            int sx = x + done / perWord;
            int pageX = sx % 64 * perWord;
            int width = Math.Min(texels - done, 256 - pageX);
            // This rebuilds the status word DecodePage expects: page column in bits 0-3, page row
            // in bit 4 and depth in bits 7-8.
            int page = sx / 64 | (y / 256) << 4 | depth << 7;
            // semiTransparent stays false here, so every non-zero word comes out opaque.
            image.Paste(DecodePage(page, clut, pageX, y % 256, width, height), done, 0);
            done += width;
        }
        return image;
    }

    // A 15-bit framebuffer span decoded directly, each five-bit channel
    // widened to eight bits and every pixel opaque.
    public RgbaImage DecodeDirect(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"Picture ({x},{y},{width},{height}) leaves VRAM.");
        var image = new RgbaImage(width, height);
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                ushort word = Words[(y + row) * Width + x + column];
                int pixel = (row * width + column) * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    int five = word >> channel * 5 & 0x1F;
                    // five << 3 | five >> 2 copies the top bits into the low three. That maps 31
                    // to 255 and 16 to 132, a little off Color's 131.
                    image.Pixels[pixel + channel] = (byte)(five << 3 | five >> 2);
                }
                // Unlike Color, a zero word stays opaque here and bit 15 is ignored.
                image.Pixels[pixel + 3] = 255;
            }
        return image;
    }
}
