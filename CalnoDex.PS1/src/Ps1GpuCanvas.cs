/*
 * Renders PlayStation-style primitives in software into an RGBA byte image of one or 32 stacked
 * 320x224 layers, reading textures from a 1024x512 array of 16-bit VRAM words that LoadImage and
 * LoadTim fill. BeginFrame resets the draw mode and area and prepares the layers; Order queues
 * closures per entry, and EndFrame runs them. Sprite, Tile and Polygon rasterise through Plot,
 * which clips to the draw area and writes 5-bit channel values into every layer, blending by the
 * mode in the current page word.
 */
namespace CalnoDex.PS1;

/// <summary>Retained PlayStation GPU frame: draw entries contain primitives; the frame is submitted once.</summary>
public sealed class Ps1GpuCanvas
{
    public const int FrameWidth = 320, FrameHeight = 224;
    /// <summary>
    /// Indexed row * 1024 + column; every access masks coordinates so they wrap.
    /// </summary>
    public readonly ushort[] Vram = new ushort[1024 * 512];
    private byte[] _pixels = [];
    private List<Action>[] _order = [];
    private int _areaRight = FrameWidth, _areaBottom = FrameHeight;
    /// <summary>
    /// Pre-filled copy of all 32 layers, built once and block-copied into _pixels each non-black
    /// frame.
    /// </summary>
    private static byte[]? _identity;
    private int _levels, _pageX, _pageY, _blend, _depth;
    private bool _dither;
    private int _areaLeft, _areaTop;
    public ReadOnlySpan<byte> Pixels => _pixels;
    public int Levels => _levels;
    public int ImageHeight => FrameHeight * _levels;

    /// <summary>
    /// Copies width-by-height two-byte words from data at offset at, row by row; destination
    /// coordinates wrap at 1024 and 512.
    /// </summary>
    public void LoadImage(int x, int y, int width, int height, byte[] data, int at)
    {
        for (int row = 0; row < height; row++)
            for (int col = 0; col < width; col++)
                Vram[((y + row) & 511) * 1024 + ((x + col) & 1023)] = BitConverter.ToUInt16(data, at + (row * width + col) * 2);
    }

    /// <summary>
    /// Bit 3 of the flags word means a palette block precedes the image block. Each block holds its
    /// byte length, then x, y, width and height as 16-bit values at offsets 4 to 10, then words
    /// from offset 12; the length moves header onto the next block.
    /// </summary>
    public void LoadTim(byte[] data, int at)
    {
        int flags = BitConverter.ToInt32(data, at + 4), header = at + 8;
        if ((flags & 8) != 0)
        {
            LoadImage(BitConverter.ToUInt16(data, header + 4), BitConverter.ToUInt16(data, header + 6), BitConverter.ToUInt16(data, header + 8), BitConverter.ToUInt16(data, header + 10), data, header + 12);
            header += BitConverter.ToInt32(data, header);
        }
        LoadImage(BitConverter.ToUInt16(data, header + 4), BitConverter.ToUInt16(data, header + 6), BitConverter.ToUInt16(data, header + 8), BitConverter.ToUInt16(data, header + 10), data, header + 12);
    }

    public void BeginFrame(int entries, bool black, int page, bool dither)
    {
        DrawMode(page, dither);
        DrawArea(0, 0, FrameWidth, FrameHeight);
        // Lists are reallocated only when the entry count changes, but cleared every frame.
        if (_order.Length != entries)
        {
            _order = new List<Action>[entries];
            for (int e = 0; e < entries; e++)
                _order[e] = [];
        }
        foreach (List<Action> entry in _order)
            entry.Clear();
        // Black frames use one zeroed layer; otherwise layer L starts with L in its first three
        // channels, so semi-transparent writes blend against a different starting value in each
        // layer.
        _levels = black ? 1 : 32;
        int bytes = FrameWidth * FrameHeight * _levels * 4;
        if (_pixels.Length != bytes) _pixels = new byte[bytes];
        if (black) { Array.Clear(_pixels); return; }
        _identity ??= new byte[FrameWidth * FrameHeight * 32 * 4];
        // Offset 320*224*4 is layer 1's first red byte, which becomes 1 once filled, so zero means
        // the table is not built yet.
        if (_identity[FrameWidth * FrameHeight * 4] == 0)
            for (int level = 0; level < 32; level++)
                for (int pixel = 0; pixel < FrameWidth * FrameHeight; pixel++)
                {
                    int at = (level * FrameWidth * FrameHeight + pixel) * 4;
                    _identity[at] = _identity[at + 1] = _identity[at + 2] = (byte)level;
                }
        Buffer.BlockCopy(_identity, 0, _pixels, 0, bytes);
    }

    /// <summary>Adds a primitive to the front of the selected entry's list.</summary>
    public void Order(int entry, Action primitive) { _order[entry].Insert(0, primitive); }

    /// <summary>
    /// Runs entries from the highest index down to 0; because Order inserts at the front, the last
    /// primitive queued in an entry runs first.
    /// </summary>
    public void EndFrame()
    {
        for (int entry = _order.Length - 1; entry >= 0; entry--)
            foreach (Action primitive in _order[entry])
                primitive();
    }

    public void DrawMode(int page, bool dither)
    {
        Page(page);
        _dither = dither;
    }

    public void DrawArea(int x, int y, int width, int height)
    {
        int left = Math.Max(0, x), top = Math.Max(0, y);
        _areaLeft = left;
        _areaTop = top;
        int right = Math.Min(FrameWidth, x + width), bottom = Math.Min(FrameHeight, y + height);
        _areaRight = right;
        _areaBottom = bottom;
    }
    /// <summary>
    /// Bits 0-3 give X in 64-word steps, bit 4 adds 256 rows, bits 5-6 pick the blend mode, bits
    /// 7-8 the texel depth. For example 25 gives X 576, Y 256, blend 0, depth 0.
    /// </summary>
    private void Page(int page) { _pageX = (page & 15) * 64; _pageY = (page & 16) * 16; _blend = (page >> 5) & 3; _depth = (page >> 7) & 3; }

    /// <summary>
    /// Texels of value 0 are skipped. Each channel is scaled by colour/128, so 128 keeps it: 20 *
    /// 128 &gt;&gt; 7 = 20, capped at 31. Only texels with bit 15 set blend when semi is true.
    /// </summary>
    public void Sprite(int x, int y, int width, int height, int u, int v, int clut, int r, int g, int b, bool semi)
    {
        for (int row = 0; row < height; row++)
        {
            int screenY = y + row;
            if (screenY < 0 || screenY >= FrameHeight) continue;
            for (int col = 0; col < width; col++)
            {
                int screenX = x + col;
                if (screenX < 0 || screenX >= FrameWidth) continue;
                ushort texel = Texel(u + col, v + row, clut);
                if (texel == 0) continue;
                Plot(screenX, screenY, Math.Min(31, (texel & 31) * r >> 7), Math.Min(31, ((texel >> 5) & 31) * g >> 7), Math.Min(31, ((texel >> 10) & 31) * b >> 7), semi && (texel & 0x8000) != 0);
            }
        }
    }

    /// <summary>
    /// Colours are reduced from 8 to 5 bits by shifting right 3.
    /// </summary>
    public void Tile(int x, int y, int width, int height, int r, int g, int b, bool semi)
    {
        for (int row = Math.Max(0, y); row < Math.Min(FrameHeight, y + height); row++)
            for (int col = Math.Max(0, x); col < Math.Min(FrameWidth, x + width); col++)
                Plot(col, row, r >> 3, g >> 3, b >> 3, semi);
    }

    /// <summary>
    /// A non-negative page turns on texturing and is applied first. Four corners become triangles
    /// (0,1,2) and (1,2,3); without gouraud both take corner 0's colour.
    /// </summary>
    public void Polygon(ReadOnlySpan<Ps1Corner> corners, int page, int clut, bool gouraud, bool semi)
    {
        if (page >= 0) Page(page);
        Triangle(corners[0], corners[1], corners[2], page >= 0, clut, gouraud, semi, corners[0]);
        if (corners.Length == 4)
            Triangle(corners[1], corners[2], corners[3], page >= 0, clut, gouraud, semi, corners[0]);
    }

    private void Triangle(Ps1Corner a, Ps1Corner b, Ps1Corner c, bool textured, int clut, bool gouraud, bool semi, Ps1Corner flat)
    {
        static long Edge(Ps1Corner u, Ps1Corner v, int x, int y) => (long)(v.X - u.X) * (y - u.Y) - (long)(v.Y - u.Y) * (x - u.X);
        // A pixel exactly on an edge counts only for upward edges or rightward horizontal ones, so
        // an edge shared by two triangles wound oppositely along it is drawn once.
        static bool Inside(long weight, Ps1Corner u, Ps1Corner v) => weight > 0 || weight == 0 && (v.Y < u.Y || v.Y == u.Y && v.X > u.X);
        static int Cut(int value) => Math.Clamp(value, 0, 255) >> 3;
        int left = Math.Min(a.X, Math.Min(b.X, c.X)), right = Math.Max(a.X, Math.Max(b.X, c.X));
        int top = Math.Min(a.Y, Math.Min(b.Y, c.Y)), bottom = Math.Max(a.Y, Math.Max(b.Y, c.Y));
        // Oversized triangles are dropped whole, the same test GpuDrops applies to projected
        // points.
        if (right - left > 1023 || bottom - top > 511) return;
        long area = (long)(b.X - a.X) * (c.Y - a.Y) - (long)(c.X - a.X) * (b.Y - a.Y);
        if (area == 0) return;
        // Swapping b and c makes the area positive, so inside pixels have non-negative weights
        // whatever the input winding.
        if (area < 0) { (b, c) = (c, b); area = -area; }
        bool dither = _dither && (gouraud || textured);
        for (int y = Math.Max(0, top); y <= Math.Min(FrameHeight - 1, bottom); y++)
            for (int x = Math.Max(0, left); x <= Math.Min(FrameWidth - 1, right); x++)
            {
                // Each weight belongs to the corner opposite its edge and the three sum to area,
                // so weighted sums divided by area interpolate colour and texture coordinates.
                long first = Edge(b, c, x, y), second = Edge(c, a, x, y), third = Edge(a, b, x, y);
                if (!Inside(first, b, c) || !Inside(second, c, a) || !Inside(third, a, b)) continue;
                int r = flat.R, g = flat.G, b2 = flat.B;
                if (gouraud)
                {
                    r = (int)((a.R * first + b.R * second + c.R * third) / area);
                    g = (int)((a.G * first + b.G * second + c.G * third) / area);
                    b2 = (int)((a.B * first + b.B * second + c.B * third) / area);
                }
                // Offsets run from -4 to 3 in 8-bit units and are added before Cut drops 3 bits.
                int ditherAt = dither ? Dither[y & 3, x & 3] : 0;
                if (!textured)
                {
                    Plot(x, y, Cut(r + ditherAt), Cut(g + ditherAt), Cut(b2 + ditherAt), semi);
                    continue;
                }
                int u = (int)((a.U * first + b.U * second + c.U * third) / area);
                int v = (int)((a.V * first + b.V * second + c.V * third) / area);
                ushort texel = Texel(u, v, clut);
                if (texel == 0) continue;
                // Dithered, texel * colour >> 4 keeps 8-bit precision: texel 20, colour 128 gives
                // 160, Cut gives 20; undithered, >> 7 gives the 5-bit value directly.
                if (dither)
                    Plot(x, y, Cut(((texel & 31) * r >> 4) + ditherAt), Cut(((texel >> 5 & 31) * g >> 4) + ditherAt), Cut(((texel >> 10 & 31) * b2 >> 4) + ditherAt), semi && (texel & 0x8000) != 0);
                else
                    Plot(x, y, Math.Min(31, (texel & 31) * r >> 7), Math.Min(31, (texel >> 5 & 31) * g >> 7), Math.Min(31, (texel >> 10 & 31) * b2 >> 7), semi && (texel & 0x8000) != 0);
            }
    }

    private static readonly int[,] Dither = { { -4, 0, -3, 1 }, { 2, -2, 3, -1 }, { -3, 1, -4, 0 }, { 3, -1, 2, -2 } };

    /// <summary>
    /// u and v wrap at 256 inside the page. Depth 0 packs four 4-bit palette indices per word and
    /// depth 1 two 8-bit ones, each indexing the palette row at column (clut &amp; 63) * 16, row
    /// (clut &gt;&gt; 6) &amp; 511; other depths read the word itself.
    /// </summary>
    private ushort Texel(int u, int v, int clut)
    {
        u &= 255;
        int y = (_pageY + (v & 255)) & 511, row = y * 1024, clutRow = ((clut >> 6) & 511) * 1024 + (clut & 63) * 16;
        return _depth switch
        {
            0 => Vram[clutRow + ((Vram[row + ((_pageX + (u >> 2)) & 1023)] >> ((u & 3) * 4)) & 15)],
            1 => Vram[clutRow + ((Vram[row + ((_pageX + (u >> 1)) & 1023)] >> ((u & 1) * 8)) & 255)],
            _ => Vram[row + ((_pageX + u) & 1023)]
        };
    }

    /// <summary>
    /// Blend 0 averages with the existing value, 1 adds capped at 31, 2 subtracts floored at 0, and
    /// 3 adds a quarter of the new colour.
    /// </summary>
    private void Plot(int x, int y, int r, int g, int b, bool semi)
    {
        if (x < _areaLeft || x >= _areaRight || y < _areaTop || y >= _areaBottom) return;
        for (int level = 0; level < _levels; level++)
        {
            int at = ((level * FrameHeight + y) * FrameWidth + x) * 4;
            if (!semi) { _pixels[at] = (byte)r; _pixels[at + 1] = (byte)g; _pixels[at + 2] = (byte)b; continue; }
            switch (_blend)
            {
                case 0: _pixels[at] = (byte)((_pixels[at] + r) >> 1); _pixels[at + 1] = (byte)((_pixels[at + 1] + g) >> 1); _pixels[at + 2] = (byte)((_pixels[at + 2] + b) >> 1); break;
                case 1: _pixels[at] = (byte)Math.Min(31, _pixels[at] + r); _pixels[at + 1] = (byte)Math.Min(31, _pixels[at + 1] + g); _pixels[at + 2] = (byte)Math.Min(31, _pixels[at + 2] + b); break;
                case 2: _pixels[at] = (byte)Math.Max(0, _pixels[at] - r); _pixels[at + 1] = (byte)Math.Max(0, _pixels[at + 1] - g); _pixels[at + 2] = (byte)Math.Max(0, _pixels[at + 2] - b); break;
                default: _pixels[at] = (byte)Math.Min(31, _pixels[at] + (r >> 2)); _pixels[at + 1] = (byte)Math.Min(31, _pixels[at + 1] + (g >> 2)); _pixels[at + 2] = (byte)Math.Min(31, _pixels[at + 2] + (b >> 2)); break;
            }
        }
    }
}
