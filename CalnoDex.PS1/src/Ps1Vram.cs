using System.Buffers.Binary;

namespace CalnoDex.PS1;

/// <summary>The PlayStation GPU's video memory: a 1024x512 grid of 16-bit words,
/// five bits per colour channel plus a mask bit. Uploads, copies and fills change it;
/// the decode methods turn regions of it back into RGBA images.</summary>
public sealed class Ps1Vram
{
    /// <summary>VRAM width in 16-bit words.</summary>
    public const int Width = 1024;

    /// <summary>VRAM height in rows.</summary>
    public const int Height = 512;

    /// <summary>VRAM contents, row-major, one word per entry.</summary>
    public ushort[] Words { get; }

    /// <summary>A blank 1024x512 frame buffer.</summary>
    public Ps1Vram() => Words = new ushort[Width * Height];

    /// <summary>
    /// Takes the array as it is, with no copy; Clone passes a fresh copy, so the two instances
    /// never share words.
    /// </summary>
    private Ps1Vram(ushort[] words) => Words = words;

    /// <summary>An independent copy of VRAM.</summary>
    public Ps1Vram Clone() => new((ushort[])Words.Clone());

    /// <summary>The word at (x, y).</summary>
    public ushort this[int x, int y] => Words[y * Width + x];

    /// <summary>Raised for every rectangle that changes. The arguments are
    /// (x, y, width, height) in VRAM words.</summary>
    public event Action<int, int, int, int>? Written;

    private void Changed(int x, int y, int width, int height)
    {
        // Zero-width or zero-height pieces raise no event, so the wrap splitting below can report
        // an empty piece without extra checks.
        if (width > 0 && height > 0) Written?.Invoke(x, y, width, height);
    }

    /// <summary>Copies a rectangle of 16-bit words into VRAM. The rectangle must lie
    /// inside the 1024x512 frame buffer; uploads that run past it are refused rather
    /// than wrapped.</summary>
    public void Write(int x, int y, int width, int height, ReadOnlySpan<ushort> words)
    {
        // Bounds are checked before any word is copied, so a refused upload leaves VRAM untouched
        // and raises no event.
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) leaves the frame buffer.");
        // Words past width*height are ignored.
        if (words.Length < width * height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) has only {words.Length} words.");
        for (int row = 0; row < height; row++)
            words.Slice(row * width, width).CopyTo(Words.AsSpan((y + row) * Width + x, width));
        Changed(x, y, width, height);
    }

    /// <summary>Reads a rectangle back out. Needs the same bounds as
    /// <see cref="Write(int,int,int,int,ReadOnlySpan{ushort})"/>.</summary>
    public ushort[] Read(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM read ({x},{y},{width},{height}) leaves the frame buffer.");
        // A zero width or height returns an empty array.
        var words = new ushort[width * height];
        for (int row = 0; row < height; row++)
            Array.Copy(Words, (y + row) * Width + x, words, row * width, width);
        return words;
    }

    /// <summary>VRAM-to-VRAM copy that, unlike <see cref="Copy"/>, wraps at the
    /// edges of the frame buffer: words live at y&amp;0x1ff, x&amp;0x3ff both ways.
    /// A size of zero copies nothing; other sizes wrap to 1..1024 columns and
    /// 1..512 rows.</summary>
    public void Move(int sx, int sy, int width, int height, int dx, int dy)
    {
        // Only the low 16 bits count, so 0x10000 copies nothing, like 0.
        if ((short)width == 0 || (short)height == 0) return;
        // Sizes wrap into 1..1024: 1024 stays 1024, 1025 becomes 1.
        width = ((width - 1) & 0x3ff) + 1;
        height = ((height - 1) & 0x1ff) + 1;
        // The whole source is read before anything is written, so overlapping source and
        // destination still copy the original words.
        var buffer = new ushort[width * height];
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                buffer[row * width + col] = Words[((sy + row) & 511) * Width + ((sx + col) & 1023)];
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                Words[((dy + row) & 511) * Width + ((dx + col) & 1023)] = buffer[row * width + col];
        // A wrapped destination is reported as up to four rectangles. With x=1000 and width 40
        // they are (1000,y,24,h) and (0,y,16,h).
        int x = dx & 1023, y = dy & 511;
        Changed(x, y, Math.Min(width, Width - x), Math.Min(height, Height - y));
        if (x + width > Width)
            Changed(0, y, x + width - Width, Math.Min(height, Height - y));
        if (y + height > Height)
            Changed(x, 0, Math.Min(width, Width - x), y + height - Height);
        if (x + width > Width && y + height > Height)
            Changed(0, 0, x + width - Width, y + height - Height);
    }

    /// <summary>Fills a rectangle with one colour given as 8-bit channels.
    /// Width and height are clamped to 1023 and 511, the largest the fill
    /// command's size fields hold. When x and width are
    /// multiples of 64 the fill works in 16-word units and wraps around VRAM;
    /// any other rectangle is sign-extended from 11 bits and clipped to the
    /// frame buffer.</summary>
    public void Fill(int x, int y, int width, int height, int red, int green, int blue)
    {
        // The cast keeps the low 16 bits, so 0x10040 becomes 64 and a negative size becomes 0.
        width = Math.Clamp((int)(short)width, 0, 1023);
        height = Math.Clamp((int)(short)height, 0, 511);
        // Each channel is truncated to five bits, with no rounding (7 gives 0, 255 gives 31). Bit
        // 15 is always clear.
        ushort word = (ushort)(((red & 0xff) >> 3) | (((green & 0xff) >> 3) << 5) | (((blue & 0xff) >> 3) << 10));
        if ((x & 0x3f) == 0 && (width & 0x3f) == 0)
        {
            x &= 0x3f0;
            // Only y and height are reduced to nine bits here; rows past 511 wrap to the top.
            y &= 0x1ff;
            width = ((width & 0x3ff) + 15) & ~15;
            height &= 0x1ff;
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    Words[((y + row) & 511) * Width + ((x + column) & 1023)] = word;
            // Reported the same way as the wrapped pieces in Move.
            Changed(x, y, Math.Min(width, Width - x), Math.Min(height, Height - y));
            if (x + width > Width)
                Changed(0, y, x + width - Width, Math.Min(height, Height - y));
            if (y + height > Height)
                Changed(x, 0, Math.Min(width, Width - x), y + height - Height);
            if (x + width > Width && y + height > Height)
                Changed(0, 0, x + width - Width, y + height - Height);
            return;
        }
        // Any other shape clips to the frame buffer.
        int x0 = (x << 21) >> 21, y0 = (y << 21) >> 21;
        // x0 and y0 are 11-bit signed, so x=0x7ff is -1. The fill then starts at column 0 and
        // covers width-1 columns.
        int left = Math.Max(x0, 0), top = Math.Max(y0, 0);
        int right = Math.Min(x0 + width, Width), bottom = Math.Min(y0 + height, Height);
        // A rectangle clipped to nothing writes nothing and raises no event.
        if (right <= left || bottom <= top) return;
        for (int row = top; row < bottom; row++)
            Words.AsSpan(row * Width + left, right - left).Fill(word);
        Changed(left, top, right - left, bottom - top);
    }

    /// <summary>Uploads a rectangle given as bytes: 16-bit words, little-endian,
    /// rows packed end to end. The arguments are in units of those words, at (x, y)
    /// within the 1024x512 frame buffer.</summary>
    public void Write(int x, int y, int width, int height, ReadOnlySpan<byte> words)
    {
        // As with the word overload, a refused upload changes nothing.
        if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) leaves the frame buffer.");
        if (words.Length < width * height * 2)
            throw new InvalidDataException($"VRAM upload ({x},{y},{width},{height}) has only {words.Length} bytes.");
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                Words[(y + row) * Width + x + column] =
                    BinaryPrimitives.ReadUInt16LittleEndian(words.Slice((row * width + column) * 2));
        Changed(x, y, width, height);
    }

    /// <summary>A rectangle copied from one place in VRAM to another. Both
    /// rectangles must lie in the frame buffer.</summary>
    public void Copy(int sx, int sy, int width, int height, int dx, int dy)
    {
        if (sx < 0 || sy < 0 || dx < 0 || dy < 0 ||
            sx + width > Width || dx + width > Width || sy + height > Height || dy + height > Height)
            throw new InvalidDataException(
                $"VRAM copy ({sx},{sy},{width},{height})->({dx},{dy}) leaves the frame buffer.");
        var buffer = new ushort[width * height];
        for (int row = 0; row < height; row++)
            Array.Copy(Words, (sy + row) * Width + sx, buffer, row * width, width);
        for (int row = 0; row < height; row++)
            Array.Copy(buffer, row * width, Words, (dy + row) * Width + dx, width);
        Changed(dx, dy, width, height);
    }

    /// <summary>Puts a parsed TIM into VRAM: the palette and the pixels are written
    /// at the coordinates the file carries unless <paramref name="pixelsAt"/>
    /// and <paramref name="clutAt"/> move them. <paramref name="clutSize"/>
    /// uploads only part of the stored palette. Returns the written rectangles,
    /// pixels first.</summary>
    public IReadOnlyList<(int X, int Y, int Width, int Height)> Upload(
        Ps1TimBlock tim, (int X, int Y)? pixelsAt = null, (int X, int Y)? clutAt = null, (int Width, int Height)? clutSize = null)
    {
        var regions = new List<(int X, int Y, int Width, int Height)>();
        if (tim.Clut is { } clut)
        {
            var (x, y) = clutAt ?? (clut.X, clut.Y);
            var (cw, ch) = clutSize ?? (clut.Width, clut.Height);
            // Only word counts are compared, so a 16x1 upload from a 256x1 palette passes. Write
            // takes the first cw*ch words, row by row at width cw.
            if (cw * ch > clut.Width * clut.Height)
                throw new InvalidDataException($"TIM CLUT upload {cw}x{ch} exceeds the stored {clut.Width}x{clut.Height} block.");
            // The palette is written before the pixels; where the two rectangles overlap, the
            // pixels win.
            Write(x, y, cw, ch, clut.Words.Span);
            regions.Add((x, y, cw, ch));
        }
        var pixels = tim.Pixels;
        var (px, py) = pixelsAt ?? (pixels.X, pixels.Y);
        Write(px, py, pixels.Width, pixels.Height, pixels.Words.Span);
        // Inserted at the front so the pixel rectangle comes first, even though it was written
        // second.
        regions.Insert(0, (px, py, pixels.Width, pixels.Height));
        return regions;
    }

    /// <summary>Packs one RGB24 colour into a VRAM word, rounding each channel
    /// to five bits; <paramref name="stp"/> sets bit 15.</summary>
    public static ushort MdecWord(byte red, byte green, byte blue, bool stp = false)
    {
        // Rounds to nearest, then clamps: 251 gives 31, and 252 would give 32 without the clamp.
        static int Five(byte channel) => Math.Min(31, (channel + 4) >> 3);
        return (ushort)(Five(red) | (Five(green) << 5) | (Five(blue) << 10) | (stp ? 0x8000 : 0));
    }

    /// <summary>Expands one VRAM word to RGBA. Word 0 is fully transparent; with
    /// <paramref name="semiTransparent"/>, words with bit 15 set get half alpha.</summary>
    public static void Color(ushort word, Span<byte> rgba, bool semiTransparent = false)
    {
        // Scales 0..31 to 0..255 with truncation: 16 gives 131.
        rgba[0] = (byte)((word & 31) * 255 / 31);
        rgba[1] = (byte)(((word >> 5) & 31) * 255 / 31);
        rgba[2] = (byte)(((word >> 10) & 31) * 255 / 31);
        // Only word 0 is transparent; 0x8000 is black with bit 15 set and stays visible.
        rgba[3] = word == 0 ? (byte)0 : (semiTransparent && (word & 0x8000) != 0 ? (byte)128 : (byte)255);
    }

    /// <summary>A region of a 256x256 texture page as RGBA. <paramref name="status"/>
    /// holds the page x (bits 0-3, in 64-word units), the page y (bit 4) and the
    /// depth (bits 7-8: 0 = 4bpp, 1 = 8bpp, 2 = 15bpp). <paramref name="clut"/>
    /// selects the palette for the indexed depths and is ignored at 15bpp.
    /// Indexes whose palette entry would lie past the end of the VRAM row decode
    /// as opaque black.</summary>
    public CalnoDex.Imaging.RasterImage DecodePage(int status, int clut, int u = 0, int v = 0,
        int width = 256, int height = 256, bool semiTransparent = false)
    {
        if (u < 0 || v < 0 || width < 1 || height < 1 || u + width > 256 || v + height > 256)
            throw new InvalidDataException($"Texture rectangle ({u},{v},{width},{height}) leaves its 256x256 page.");
        int pageX = (status & 15) * 64, pageY = ((status >> 4) & 1) * 256;
        int depth = (status >> 7) & 3;
        // The palette's x is in 16-word units; its y has ten bits and can exceed 511, hence the
        // check below.
        int clutX = (clut & 63) * 16, clutY = (clut >> 6) & 1023;
        if (depth < 2 && clutY >= Height)
            throw new InvalidDataException($"CLUT {clut:#06x} row {clutY} is outside VRAM.");
        var image = new CalnoDex.Imaging.RasterImage(width, height);
        var pixels = image.Pixels;
        if (depth < 2)
        {
            int texelsPerWord = depth == 0 ? 4 : 2, bitsPerTexel = depth == 0 ? 4 : 8;
            // A palette near the right edge is cut short. At clutX 1008 an 8bpp page has only 16
            // entries.
            int mask = (1 << bitsPerTexel) - 1, entries = Math.Min(1 << bitsPerTexel, Width - clutX);
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    int texel = u + column, vramX = pageX + texel / texelsPerWord;
                    if (vramX >= Width) throw new InvalidDataException($"Texture page {status:#06x} reads past VRAM column {Width}.");
                    // Texels are packed from the low bits. At 4bpp, texel 5 is bits 4-7 of the
                    // page's second word.
                    int index = (Words[(pageY + v + row) * Width + vramX] >> (texel % texelsPerWord * bitsPerTexel)) & mask;
                    var texelRgba = pixels.AsSpan((row * width + column) * 4, 4);
                    if (index < entries)
                        Color(Words[clutY * Width + clutX + index], texelRgba, semiTransparent);
                    else
                    {
                        // An index past the palette is opaque black.
                        texelRgba[0] = texelRgba[1] = texelRgba[2] = 0; texelRgba[3] = 255;
                    }
                }
        }
        else
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    // Pages at x 960 and above run past column 1023 at 15bpp, because a page row
                    // there is 256 words wide.
                    int vramX = pageX + u + column;
                    if (vramX >= Width) throw new InvalidDataException($"Texture page {status:#06x} reads past VRAM column {Width}.");
                    Color(Words[(pageY + v + row) * Width + vramX], pixels.AsSpan((row * width + column) * 4, 4), semiTransparent);
                }
        return image;
    }

    /// <summary>A run of texels starting at VRAM (x, y) that may cross several
    /// texture pages horizontally, decoded page by page. Depth codes are tpage
    /// values: 0 = 4bpp, 1 = 8bpp, 2 = 15bpp. The run must stay within one
    /// texture-page row.</summary>
    public CalnoDex.Imaging.RasterImage DecodeSpan(int x, int y, int texels, int height, int depth, int clut)
    {
        if (depth < 0 || depth > 2)
            throw new InvalidDataException($"Picture depth {depth} is not 4, 8 or 16 bit.");
        // Gives 4, 2 or 1 texels per word for depths 0, 1 and 2.
        int texelsPerWord = 4 >> depth;
        if (texels < 1 || height < 1 || x < 0 || y < 0 ||
            x + (texels + texelsPerWord - 1) / texelsPerWord > Width ||
            y % 256 + height > 256 || y + height > Height)
            throw new InvalidDataException($"Picture of {texels}x{height} texels at VRAM ({x},{y}) leaves VRAM or crosses a texture-page row.");

        var result = new CalnoDex.Imaging.RasterImage(texels, height);
        for (int done = 0; done < texels;)
        {
            int vramX = x + done / texelsPerWord;
            // Each chunk runs to the end of its page. At 4bpp with x=60 and 40 texels, the first
            // chunk starts at u 240 and takes 16 texels. The second starts at u 0 on the next page
            // and takes 24.
            int u = vramX % 64 * texelsPerWord;
            int count = Math.Min(texels - done, 256 - u);
            // Page x comes from the word column and page y from the row; every chunk uses the same
            // palette.
            int status = vramX / 64 | ((y / 256) << 4) | (depth << 7);
            var page = DecodePage(status, clut, u, y % 256, count, height, semiTransparent: false);
            result.CopyFrom(page, 0, 0, page.Width, page.Height, done, 0);
            done += count;
        }
        return result;
    }

    /// <summary>A rectangle of VRAM words decoded as direct colour, one word per
    /// pixel, fully opaque.</summary>
    public CalnoDex.Imaging.RasterImage DecodeDirect(int x, int y, int width, int height)
    {
        if (x < 0 || y < 0 || x + width > Width || y + height > Height)
            throw new InvalidDataException($"Picture ({x},{y},{width},{height}) leaves VRAM.");
        var image = new CalnoDex.Imaging.RasterImage(width, height);
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                ushort word = Words[(y + row) * Width + x + column];
                int destination = (row * width + column) * 4;
                for (int channel = 0; channel < 3; channel++)
                {
                    int value = (word >> (channel * 5)) & 31;
                    // Replicates the top bits instead of scaling as Color does: 31 gives 255, 16
                    // gives 132.
                    image.Pixels[destination + channel] = (byte)((value << 3) | (value >> 2));
                }
                image.Pixels[destination + 3] = 255;
            }
        return image;
    }
}
