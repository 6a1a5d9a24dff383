/*
 * Builds one frame of battle video as ordered draw packets plus a log of VRAM writes. Every
 * drawing method queues packets through Link, which tags each with the current Entry. Entries of
 * zero or more form the ordered scene, emitted highest entry first. Entry -1 packets are emitted
 * around the scene, split at an optional splice point. Upload writes into Vram at once and keeps a
 * copy in Uploads. BeginFrame resets the per-frame lists, and Drawn is read after the draw calls;
 * fire buffers, captured backdrop, HUD geometry and portrait colours persist across frames.
 */
using System.Buffers.Binary;
using Bramezo.Disc;
using Bramezo.Field;
using Bramezo.Menu;

namespace Bramezo.Battling;

/// <summary>The video side of the battle menu: ordered draw packets and VRAM uploads for one frame.</summary>
public sealed class BattlingOverlay : IFieldWindowSink
{
    /// <summary>
    /// Shared raster for both help lines. Help uploads only its first 66 × 13 = 858 words, and both
    /// lines go to the same VRAM rectangle at (HelpVramX, HelpVramY).
    /// </summary>
    private readonly ushort[] _helpRaster = new ushort[924];
    private readonly int[] _helpWidth = [0, 0];
    /// <summary>
    /// Left screen X of each help line, centred by Help and read by HelpLines.
    /// </summary>
    private readonly int[] _helpX = [0, 0];
    /// <summary>
    /// Glyph table from the program, indexed through _lookup.
    /// </summary>
    private readonly BattlingGlyph[] _glyphs;
    /// <summary>
    /// Maps a character to its index in _glyphs; Glyph throws when a character is absent.
    /// </summary>
    private readonly Dictionary<char, int> _lookup;
    /// <summary>
    /// CLUT word for the font texture, computed once in the constructor.
    /// </summary>
    private readonly int _fontClut;
    private readonly int _fontPage;
    /// <summary>
    /// Pointer texel word: U is (X &amp; 63) * 4 in the low byte, V in bits 8–15, and the CLUT in
    /// the upper 16 bits. For pixels at (100, 300) that gives U 144 and V 44.
    /// </summary>
    private readonly uint _pointerTexel;
    private readonly int _pointerPage;

    /// <summary>The internal order entries queued for the current frame.</summary>
    public readonly List<(int Entry, MenuPacket Packet)> Links = [];

    /// <summary>Every VRAM write made for the current frame.</summary>
    public readonly List<(int X, int Y, int Width, int Height, ushort[] Words)> Uploads = [];

    public readonly BattlingProgram Program;
    public readonly PsxVram Vram;

    /// <summary>Current internal entry; -1 links outside the ordered scene.</summary>
    public int Entry = -1;
    /// <summary>
    /// Index into Links recorded by Splice, or -1 when this frame has no splice.
    /// </summary>
    private int _splice = -1;

    /// <summary>The current double buffer (0 or 1).</summary>
    public int Buffer;

    /// <summary>
    /// Help raster target in VRAM: 66 words wide and 13 rows high at (320, 48).
    /// </summary>
    public const int HelpVramX = 320, HelpVramY = 48, HelpWords = 66;

    /// <summary>
    /// Backdrop capture area of 320 × 218 words. Fire uploads its image at the same origin and uses
    /// it as the texture page of its quad.
    /// </summary>
    public const int CaptureX = 320, CaptureY = 256, CaptureWidth = 320, CaptureHeight = 218;

    /// <summary>
    /// Fire grid width in cells, one byte per cell in _fireImage.
    /// </summary>
    private const int FireWidth = 112;
    /// <summary>
    /// Room for 50 rows of 112 cells, although only rows 0–47 are copied to the old grid and the
    /// image.
    /// </summary>
    private const int FireCells = 5600;

    public BattlingOverlay(BattlingProgram program, PsxVram vram, byte[] executable)
    {
        // Resolves the font (common texture 14) and the pointer (texture 23). Either one throws
        // InvalidDataException when it has no CLUT.
        Program = program ?? throw new ArgumentNullException(nameof(program));
        Vram = vram ?? throw new ArgumentNullException(nameof(vram));
        _glyphs = program.Glyphs();
        _lookup = program.GlyphLookup();
        var font = program.CommonTextures()[14];
        var fontClut = font.Clut ?? throw new InvalidDataException("The Battling font has no CLUT.");
        _fontClut = MenuPacket.Clut(fontClut.X, fontClut.Y);
        _fontPage = MenuPacket.Page(0, 1, font.Pixels.X, font.Pixels.Y);
        // The text palette is decoded into a scratch VRAM first, so that Upload can write it to
        // Vram and log it in Uploads in one step.
        var scratch = new PsxVram();
        FieldWindowPackets.UploadTextPalette(scratch, executable, 320, 255);
        Upload(320, 255, 32, 1, scratch.Read(320, 255, 32, 1));
        var pointer = program.CommonTextures()[23];
        var pointerClut = pointer.Clut ?? throw new InvalidDataException("The Battling pointer has no CLUT.");
        // Example: pointer pixels at X 70 give (70 & 63) * 4 = 24 for U.
        _pointerTexel = (uint)((pointer.Pixels.X & 63) * 4 | (pointer.Pixels.Y & 255) << 8
            | MenuPacket.Clut(pointerClut.X, pointerClut.Y) << 16);
        _pointerPage = MenuPacket.Page(0, 1, pointer.Pixels.X, pointer.Pixels.Y);
    }

    /// <summary>
    /// Tags the packet with the current Entry. Emission later walks Links from newest to oldest, so
    /// a packet linked after another comes out before it.
    /// </summary>
    public void Link(MenuPacket packet)
        => Links.Add((Entry, packet));

    /// <summary>Packets outside the scene after the splice, then the ordered scene, then those before the splice.</summary>
    public IEnumerable<MenuPacket> Drawn()
    {
        // Example: Links [a(-1), b(2), c(-1)] with the splice at 2 emit c, then b, then a. With no
        // splice SpliceIndex equals Count, so the first loop yields nothing and every -1 packet
        // follows the scene, newest first.
        var splice = SpliceIndex;
        for (var index = Links.Count - 1; index >= splice; index--)
            if (Links[index].Entry < 0)
                yield return Links[index].Packet;
        foreach (var packet in Scene())
            yield return packet;
        for (var index = splice - 1; index >= 0; index--)
            if (Links[index].Entry < 0)
                yield return Links[index].Packet;
    }

    /// <summary>The ordered packets, highest entry first, each entry newest first.</summary>
    public IEnumerable<MenuPacket> Scene()
    {
        // The reversed comparer sorts entries in descending order, and the set drops duplicates.
        // Each distinct entry then rescans all of Links.
        var entries = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        foreach (var (entry, _) in Links)
            if (entry >= 0)
                entries.Add(entry);
        foreach (var entry in entries)
            for (var index = Links.Count - 1; index >= 0; index--)
                if (Links[index].Entry == entry)
                    yield return Links[index].Packet;
    }

    /// <summary>
    /// The same packets Drawn emits after the scene: entry -1 links made before the splice, newest
    /// first.
    /// </summary>
    public IEnumerable<MenuPacket> AfterScene()
    {
        for (var index = SpliceIndex - 1; index >= 0; index--)
            if (Links[index].Entry < 0)
                yield return Links[index].Packet;
    }

    /// <summary>
    /// The same packets Drawn emits before the scene: entry -1 links made at or after the splice.
    /// </summary>
    public IEnumerable<MenuPacket> BeforeScene()
    {
        for (var index = Links.Count - 1; index >= SpliceIndex; index--)
            if (Links[index].Entry < 0)
                yield return Links[index].Packet;
    }

    public void Pointer(int x, int y)
    {
        // Sprite packet with x in the low 16 bits and y in the high 16. The draw-mode packet is
        // linked next, so it is emitted ahead of the sprite.
        Link(new MenuPacket(0x7d00_0000, (uint)(x & 0xffff | y << 16), _pointerTexel));
        Link(SetDrawMode(_pointerPage));
    }

    /// <summary>
    /// Clears only per-frame state. Vram contents, fire buffers, the captured backdrop, the HUD
    /// geometry and the portrait colours carry over.
    /// </summary>
    public void BeginFrame()
    {
        Links.Clear();
        Uploads.Clear();
        Entry = -1;
        _splice = -1;
    }

    /// <summary>
    /// Copies the first width × height words into a new array. A shorter span throws from the range
    /// slice.
    /// </summary>
    public void Upload(int x, int y, int width, int height, ReadOnlySpan<ushort> words)
        => Upload(x, y, width, height, words[..(width * height)].ToArray());

    private void Upload(int x, int y, int width, int height, ushort[] words)
    {
        // The range slice makes a separate array, so later changes to words, such as BlurBackdrop
        // reusing _captured, do not alter the logged entry.
        Uploads.Add((x, y, width, height, words[..(width * height)]));
        Vram.Write(x, y, width, height, words.AsSpan(0, width * height));
    }

    /// <summary>One internal glyph as a textured quad. The extra 3/256 scale widens side internals.</summary>
    public MenuPacket Glyph(in BattlingMenuGlyph glyph)
    {
        // Throws ArgumentException for any character with no glyph.
        if (!_lookup.TryGetValue(glyph.Code, out var index))
            throw new ArgumentException($"Character {glyph.Code} has no Battling glyph.");

        var source = _glyphs[index];
        // The OR with 3 rounds the width up to the next value of the form 4k + 3, so 5 becomes 7
        // and 8 becomes 11.
        var drawnWidth = source.Width | 3;
        // Scale is in 256ths, so 256 draws the glyph unscaled. With drawnWidth 7 and scale 259, 7
        // × 259 = 1813 and 1813 >> 8 = 7 pixels.
        var scaledWidth = glyph.X + (drawnWidth * glyph.Scale >> 8);
        // Texture V runs one row past Height while the screen quad is Height tall. Colour packs
        // red, green and blue into bits 0, 8 and 16.
        return MenuPacket.TexturedQuad(
            [(glyph.X, glyph.Y), (scaledWidth, glyph.Y), (glyph.X, glyph.Y + source.Height), (scaledWidth, glyph.Y + source.Height)],
            [(source.U, source.V), (source.U + drawnWidth, source.V), (source.U, source.V + source.Height + 1), (source.U + drawnWidth, source.V + source.Height + 1)],
            _fontClut, _fontPage, glyph.Red | (glyph.Green << 8) | (glyph.Blue << 16),
            semi: false, raw: false);
    }

    public void Glyphs(IReadOnlyList<BattlingMenuGlyph> glyphs)
    {
        // At most 101 glyphs are linked; any further glyphs are silently dropped.
        for (var index = 0; index < Math.Min(glyphs.Count, 101); index++)
            Link(Glyph(glyphs[index]));
    }

    /// <summary>Glyphs, help lines, the selection box and the dither behind them.</summary>
    public void MenuDraw(BattlingMenu menu)
    {
        Glyphs(menu.Glyphs);
        HelpLines(menu.FirstHelp, menu.SecondHelp);
        // The box and dither need either a current menu with a nonzero Backdrop, or a nonzero
        // Continued. The box is skipped when Current is negative.
        if ((menu.Current >= 0 && menu.Backdrop != 0) || menu.Continued != 0)
        {
            if (menu.Current >= 0) Box(menu.Menus[menu.Current]);
            uint[] dither = [0x0100_0000, 0x8000_0000, 0x0100_0140, 0, 0x00da_0140];
            // The fourth word alternates with Buffer, 0x0100_0000 on buffer 0 and zero on buffer
            // 1.
            dither[3] = Buffer == 0 ? 0x0100_0000u : 0u;
            Link(new MenuPacket(dither));
        }
    }

    /// <summary>Save the full 320-by-218 backdrop into (320, 256).</summary>
    public void Capture(ushort[] frame)
    {
        // The frame must be exactly 320 × 218 = 69,760 words.
        if (frame.Length != CaptureWidth * CaptureHeight)
            throw new ArgumentException("A Battling capture is 320 x 218 words.");
        // A clone is kept so BlurBackdrop can change it without touching the caller's array. This
        // write goes straight to Vram and is not logged in Uploads.
        _captured = (ushort[])frame.Clone();
        Vram.Write(CaptureX, CaptureY, CaptureWidth, CaptureHeight, _captured);
    }

    /// <summary>The four-sample in-place box blur of the captured backdrop.</summary>
    public void BlurBackdrop()
    {
        // Does nothing until Capture has run.
        if (_captured is null) return;
        var pixels = _captured;
        // Stops 321 words before the end, so the last row and the last pixel of the row above it
        // keep their values.
        var last = CaptureWidth * CaptureHeight - 320 - 1;
        // Each pixel only reads later indices, which the forward walk has not yet rewritten, so
        // every sample is unblurred. Repeated calls compound the blur.
        for (var index = 0; index < last; index++)
        {
            var first = pixels[index]; var right = pixels[index + 1];
            var below = pixels[index + 320]; var diagonal = pixels[index + 321];
            // Each 5-bit channel averages four samples, so red 31 beside three zeros gives 31 >> 2
            // = 7. Bit 15 is dropped in the result.
            var red = ((first & 31) + (right & 31) + (below & 31) + (diagonal & 31)) >> 2;
            var green = (((first >> 5) & 31) + ((right >> 5) & 31) + ((below >> 5) & 31) + ((diagonal >> 5) & 31)) >> 2;
            var blue = (((first >> 10) & 31) + ((right >> 10) & 31) + ((below >> 10) & 31) + ((diagonal >> 10) & 31)) >> 2;
            pixels[index] = (ushort)(red | (green << 5) | (blue << 10));
        }
        Upload(CaptureX, CaptureY, CaptureWidth, CaptureHeight, pixels);
    }

    /// <summary>Background on internal entry 2, boxes and prompts on internal entry 1.</summary>
    public void MenuLoop(BattlingMenu menu)
    {
        // The fire goes on entry 2 and the menu on entry 1, so Scene emits the fire before the
        // menu packets.
        Entry = 2;
        Fire(192, 0);
        Entry = 1;
        MenuDraw(menu);
        Entry = -1;
        // The draw-mode word and clear tile are linked after the splice, so Drawn emits them
        // before the scene.
        Splice();
        Link(new MenuPacket(0xe100_0020));
        ClearTile();
    }

    /// <summary>The clear-the-video-buffer tile, at the current link position.</summary>
    public void ClearTile()
        => Link(new MenuPacket(0x6000_0000, 0, 0x00da_0140));

    /// <summary>Render one of the two help lines into its raster.</summary>
    public void Help(int message, int line, IFieldTextSource source)
    {
        // Each line is centered on the 320-pixel screen.
        var cursor = new TextCursor(Program.Messages(), 0).Message(message);
        // The returned pixel width both sizes the sprite and centres it.
        var width = FieldTextWindow.RenderLine(source, cursor, 63, line, _helpRaster);
        _helpWidth[line] = width;
        // Integer division rounds down, so a width of 101 gives X 109.
        _helpX[line] = (320 - width) / 2;
        // Re-uploads the shared raster on every call, logged in Uploads.
        Upload(HelpVramX, HelpVramY, HelpWords, 13, _helpRaster);
    }

    /// <summary>Draw both help rasters with the rest of the ordered menu scene.</summary>
    public void HelpLines(int first, int second)
    {
        // A message id of 0 hides that line.
        Span<int> visible = [first, second];
        for (var line = 0; line < 2; line++)
            if (visible[line] != 0)
                Link(FieldWindowPackets.Sprite(0, semi: true, raw: false, _helpX[line],
                    HelpY[line], 0, HelpVramY, line == 0 ? 0x3FD4 : 0x3FD5, _helpWidth[line], 13));
        // The page switch is linked after the sprites so emission puts it ahead of them. It is
        // only added when at least one line is visible.
        if (first != 0 || second != 0)
            Link(SetDrawMode(MenuPacket.Page(0, 0, HelpVramX, HelpVramY)));
    }

    /// <summary>The selection tile, then the draw mode switch.</summary>
    public void Box(BattlingMenuRecord record)
    {
        // The tile is linked first, so the page switch on the next line is emitted ahead of it.
        Link(FieldWindowPackets.Tile(0x0010_2020, true, record.BoxX, record.BoxY, record.BoxWidth, record.BoxHeight));
        Link(SetDrawMode(MenuPacket.Page(0, 2, 0, 0)));
    }

    /// <summary>
    /// The mask keeps bits 0–8 and bit 11 of the page word.
    /// </summary>
    private static MenuPacket SetDrawMode(int page)
        => new(0xE100_0000u | (uint)(page & 0x9FF));

    /// <summary>
    /// Same as SetDrawMode with bit 9 added, followed by a zero word.
    /// </summary>
    private static MenuPacket DitheredMode(int page)
        => new(0xE100_0200u | (uint)(page & 0x9FF), 0);

    public void FireStart()
    {
        // Fresh grids start every fire cold, and the image is cleared so Fire shows nothing until
        // the first step.
        _fireOld = new short[FireCells];
        _fireNew = new short[FireCells];
        Array.Clear(_fireImage);
        // The fire palette is read from the program once and cached. It holds 256 little-endian
        // words, each with bit 15 set.
        if (_fireClut is null)
        {
            var bytes = Program.Bytes(0x8009_1CE0, 512);
            _fireClut = new ushort[256];
            for (var index = 0; index < 256; index++)
                _fireClut[index] = (ushort)(bytes[index * 2] | bytes[index * 2 + 1] << 8 | 0x8000);
        }
        Upload(0, 509, 255, 1, _fireClut);
    }

    /// <summary>
    /// After this FireStep does nothing, but _fireImage keeps the last generation, so Fire still
    /// draws it.
    /// </summary>
    public void FireEnd() { _fireOld = null; _fireNew = null; }

    public bool FireRunning => _fireNew is not null;

    /// <summary>One fire generation; call after draw, before VSync.</summary>
    public void FireStep(ref BattlingRandom random)
    {
        // Does nothing until FireStart has allocated both grids.
        if (_fireNew is null || _fireOld is null) return;
        // Random values 2 and 3 leave value unchanged, so the seed comes in runs across columns,
        // each run 384 or 0.
        short value = 0;
        for (var column = 0; column < FireWidth; column++)
        {
            switch (random.Next() & 3)
            {
                case 0: value = 384; break;
                case 1: value = 0; break;
            }
            // Rows 47 and 48 of the new grid take the seed, and they reach the old grid through
            // the copy at the end.
            _fireNew[FireWidth * 47 + column] = value;
            _fireNew[FireWidth * 48 + column] = value;
        }
        // Each cell averages the cell below it and its four neighbours, then cools.
        int row = FireWidth * 47;
        // row starts at row 47 and moves up one row each pass. Results are written one row above
        // the cell being averaged, so heat climbs a row per generation.
        for (var y = 47; y >= 2; y--)
        {
            for (var x = 1; x < FireWidth; x++)
            {
                var index = row + x;
                // Reads only the previous generation, so the order of the writes does not affect
                // the averages.
                var source = (_fireOld[index - FireWidth]
                    + _fireOld[index + 1]
                    + _fireOld[index - 1]
                    + _fireOld[index + FireWidth + 1]
                    + _fireOld[index + FireWidth - 1]) / 5;
                // Example: 384, 384, 384, 0 and 0 average to 230, which cools to 227. Values under
                // 4 are left as they are.
                if (source >= 4)
                    source -= 3;
                _fireNew[index - FireWidth] = (short)source;
            }
            row -= FireWidth;
        }
        // Copies rows 0–47 back as the next old generation and into the byte image that Fire
        // uploads.
        for (var index = 0; index < FireWidth * 48; index++)
        {
            _fireOld[index] = _fireNew[index];
            _fireImage[index] = (byte)_fireNew[index];
        }
    }

    /// <summary>Load the palette row and pixel cell of each gear's portrait.</summary>
    public void LoadPortraits(IEnumerable<int> gears)
    {
        // Each gear owns a 4096-byte record at gear × 4096, and the method throws if the record
        // runs past the end of the file.
        var file = Program.DataFile(6);
        foreach (var gear in gears)
        {
            var offset = gear * 4096;
            if (offset + 4096 > file.Length)
                throw new InvalidDataException($"The Battling picture file has no portrait {gear}.");
            // One picture record is a 128-entry CLUT row followed by a 30x64 pixel cell.
            var palette = new ushort[128];
            for (var index = 0; index < palette.Length; index++)
                palette[index] = (ushort)(file[offset + index * 2] | (file[offset + index * 2 + 1] << 8));
            // Palette rows count down from VRAM row 511, so gear 9 uses row 502. These writes go
            // straight to Vram and are not logged in Uploads.
            Vram.Write(512, 511 - gear, 128, 1, palette);
            var pixels = new ushort[1920];
            for (var index = 0; index < pixels.Length; index++)
                pixels[index] = (ushort)(file[offset + 256 + index * sizeof(ushort)]
                    | (file[offset + 256 + index * sizeof(ushort) + 1] << 8));
            // Cells stack seven per column 32 words apart, so gear 9 lands at (448, 128).
            Vram.Write(416 + 32 * (gear / 7), 64 * (gear % 7),
                30, 64, pixels);
        }
    }

    /// <summary>Draw the portraits, zooming those that are not at neutral brightness.</summary>
    public void Portraits(IReadOnlyList<BattlingMenu.Portrait> portraits)
    {
        static uint Xy(int px, int py) => (uint)(px & 0xffff) | ((uint)(py & 0xffff) << 16);
        for (var index = 0; index < portraits.Count; index++)
        {
            var portrait = portraits[index];
            var gear = portrait.Gear;
            // Side 0 starts at screen X 51 and any other side at 211, both offset by the
            // portrait's own X.
            var x = portrait.X + (portrait.Side != 0 ? 211 : 51);
            var u = 416 + 32 * (gear / 7);
            var v = 64 * (gear % 7);
            // The page base is u & 0xff80, and each word holds two texels. Gear 9 gives u 448 and
            // page X 384, so U = 896 & 255 = 128. The 30-word cell spans texels 0 to 59.
            var doubled = u * 2 & 0xff;
            var topLeft = (uint)((doubled | v << 8) & 0xffff);
            var topRight = (uint)((doubled + 59 | v << 8) & 0xffff);
            var bottomLeft = (uint)((doubled | (v + 63) << 8) & 0xffff);
            var bottomRight = (uint)((doubled + 59 | (v + 63) << 8) & 0xffff);
            var clut = (uint)MenuPacket.Clut(512, 511 - gear);
            var page = (uint)MenuPacket.Page(1, 0, u & 0xff80, v);
            uint cell;
            int left, top, width, height;
            // Neutral brightness draws a fixed 60 × 64 quad and reuses the colour stored for this
            // buffer and slot, which stays zero until a non-neutral frame has set it. The colour
            // table has 10 slots per buffer, so portrait indices must be below 10.
            if (portrait.Brightness == 64)
            {
                cell = 0x2d00_0000u | (_portraitColours[Buffer, index] & 0x00ff_ffffu);
                (left, top, width, height) = (x, 48, 60, 64);
            }
            else
            {
                // Example: Brightness 32 gives shade 96 in each channel and lift 2, so the quad
                // sits at (x + 2, 50) and measures 56 × 60. Brightness 0 gives a 52 × 56 quad at
                // (x + 4, 52).
                var shade = (uint)(portrait.Brightness + 64);
                _portraitColours[Buffer, index] = shade | shade << 8 | shade << 16;
                cell = 0x2c00_0000u | _portraitColours[Buffer, index];
                var lift = portrait.Brightness >> 4;
                left = x + 4 - lift;
                top = 52 - lift;
                width = 52 + 2 * lift;
                height = 56 + 2 * lift;
            }
            Link(new MenuPacket(cell,
                Xy(left, top),  clut << 16 | topLeft,
                Xy(left + width, top),  page << 16 | topRight,
                Xy(left, top + height), bottomLeft,
                Xy(left + width, top + height), bottomRight));
        }
    }

    /// <summary>The fire image stretched over the backdrop, plus the optional white wash and the draw mode.</summary>
    public void Fire(int level, int mode = 0)
    {
        // Example: level 192 gives shade 128, which also sets the raw flag on the quad.
        var shade = level * 2 / 3;
        // Texels 0–111 across and 0–42 down are stretched over the whole 320 × 218 area.
        Link(MenuPacket.TexturedQuad(
            [(0, 0), (320, 0), (0, CaptureHeight), (320, CaptureHeight)],
            [(0, 0), (111, 0), (0, 42), (111, 42)],
            MenuPacket.Clut(0, 509), MenuPacket.Page(1, 1, CaptureX, CaptureY),
            shade | (shade << 8) | (shade << 16), true, shade == 128));
        // Packs two fire bytes per word, low byte first. The 56 × 43 = 2408 words cover the first
        // 43 rows of the 48-row image, written over the top-left of the capture area.
        var image = new ushort[2408];
        for (var index = 0; index < image.Length; index++)
            image[index] = (ushort)(_fireImage[index * 2] | _fireImage[index * 2 + 1] << 8);
        Upload(CaptureX, CaptureY, 56, 43, image);
        // The wash is only added when mode is nonzero and level exceeds 128, and its colour is
        // built from level.
        if (mode != 0 && level > 128)
        {
            Link(new MenuPacket((uint)(0x6000_0000 | (level * 2 | level << 9 | level << 17) | 0x0200_0000), 0, 0x00da_0140));
        }
        // Linked last, so this draw-mode word is emitted ahead of the quad and the wash.
        Link(DitheredMode(MenuPacket.Page(0, 2, 0, 0)));
    }

    /// <summary>Print one field-window text source into the buffer.</summary>
    public void Text(FieldTextWindow window, IFieldTextSource source)
        => window.Frame(source, this, Buffer);

    /// <summary>Keep draws spliced at this point: everything after renders first.</summary>
    public void Splice() => _splice = Links.Count;

    /// <summary>
    /// With no splice this returns Count, which puts every entry -1 link after the scene.
    /// </summary>
    public int SpliceIndex => _splice >= 0 ? _splice : Links.Count;
    public bool Spliced => _splice >= 0;

    private static uint Xy(int x, int y) => (uint)(x & 0xffff) | ((uint)(y & 0xffff) << 16);

    /// <summary>The draw mode, the sky gradient and the ground rectangle.</summary>
    public void FrameStart(in BattlingArenaColours colours, int horizon)
    {
        var top = colours.TopRed | ((uint)colours.TopGreen << 8) | ((uint)colours.TopBlue << 16);
        var bottom = colours.BottomRed | ((uint)colours.BottomGreen << 8) | ((uint)colours.BottomBlue << 16);
        // The gradient runs from the top colour at row 0 to the bottom colour at horizon. The
        // ground rectangle fills the rest, so horizon 120 gives a 320 × 98 rectangle.
        Link(new MenuPacket(0xe100_0020));
        Link(new MenuPacket(0x3800_0000 | top, Xy(0, 0), top, Xy(320, 0), bottom, Xy(0, horizon), bottom, Xy(320, horizon)));
        Link(new MenuPacket(0x6000_0000 | bottom, Xy(0, horizon), Xy(320, CaptureHeight - horizon)));
    }

    /// <summary>The draw mode and the lower rectangle only.</summary>
    public void PauseStart(in BattlingArenaColours colours, int horizon)
    {
        var bottom = colours.BottomRed | ((uint)colours.BottomGreen << 8) | ((uint)colours.BottomBlue << 16);
        // Unlike FrameStart, no gradient is drawn, so the area above the horizon is left alone.
        Link(new MenuPacket(0xe100_0020));
        Link(new MenuPacket(0x6000_0000 | bottom, Xy(0, horizon), Xy(320, CaptureHeight - horizon)));
    }

    /// <summary>Projected lines, each ordered by the depth of its end point over sixteen.</summary>
    public void Lines(IReadOnlyList<BattlingLine> lines, in BattlingListener view)
    {
        // The caller's Entry is saved and restored, so the lines do not change the entry of later
        // links.
        var outer = Entry;
        foreach (var line in lines)
        {
            var from = view.Project(line.From);
            var to = view.Project(line.To);
            // Example: an end-point depth of 100 gives entry 6, and depths under 32 give entry 1.
            // Deeper lines get higher entries and are emitted earlier by Scene.
            Entry = Math.Max(1, to.Z >> 4);
            Link(new MenuPacket(0x4000_0000u | line.Red | ((uint)line.Green << 8) | ((uint)line.Blue << 16),
                Xy(from.X, from.Y), Xy(to.X, to.Y)));
        }
        Entry = outer;
    }

    private void HudStart()
    {
        // Runs once; later Hud calls reuse the cached geometry and texture words.
        if (_bar is not null) return;
        // Eight vertices, each a pair of little-endian 16-bit values 4 bytes apart.
        var table = Program.Bytes(0x8009_17F4, 32);
        _bar = new (int X, int Y)[8];
        for (var vertex = 0; vertex < _bar.Length; vertex++)
            _bar[vertex] = (BinaryPrimitives.ReadInt16LittleEndian(table[(vertex * 4)..]),
                BinaryPrimitives.ReadInt16LittleEndian(table[(vertex * 4 + 2)..]));
        var textures = Program.CommonTextures();
        var frame = textures[21];
        var clut = frame.Clut ?? throw new InvalidDataException("The Battling gauge frame has no CLUT.");
        var mode = frame.PixelMode & 3;
        // scale is texels per VRAM word: mode 0 gives 4, mode 1 gives 2 and mode 2 gives 1. Frame
        // pixels at X 200 in mode 0 give U = (200 & 63) × 4 = 32.
        var scale = 4 >> mode;
        _frameU = (frame.Pixels.X & 63) * scale;
        _frameV = frame.Pixels.Y & 255;
        _frameWidth = frame.Pixels.Width * scale;
        _frameHeight = frame.Pixels.Height;
        _frameTexel = (uint)(MenuPacket.Clut(clut.X, clut.Y) << 16);
        _framePage = (uint)(MenuPacket.Page(mode, 0, frame.Pixels.X, frame.Pixels.Y) << 16);
        var gauge = textures[22];
        var gaugeMode = gauge.PixelMode & 3;
        _gaugeU = (gauge.Pixels.X & 63) * (4 >> gaugeMode);
        _gaugeV = gauge.Pixels.Y & 255;
        _gaugePage = MenuPacket.Page(gaugeMode, 0, gauge.Pixels.X, gauge.Pixels.Y);
        // The gauge is drawn with the frame's CLUT.
        _gaugeClutTexel = _frameTexel;
    }

    /// <summary>Both gear panel images plus the nameplate CLUT.</summary>
    public void GearHud(BattlingGearFile first, BattlingGearFile second)
    {
        var gear = 0;
        foreach (var file in new[] { first, second })
        {
            // Each gear's data is written straight into Vram without logging. The RGB row goes to
            // VRAM row 502 or 503, which Hud later uses as the face CLUTs.
            var (rgb, index, alpha) = file.HudImages();
            Vram.Write(0, 502 + gear, 256, 1, rgb);
            var faces = new ushort[242];
            for (var pair = 0; pair < faces.Length; pair++)
                faces[pair] = (ushort)(index[pair * 2] | (index[pair * 2 + 1] << 8));
            Vram.Write(896 + 16 * gear, 256, 11, 22, faces);
            var opacity = new ushort[128];
            for (var pair = 0; pair < opacity.Length; pair++)
                opacity[pair] = (ushort)(alpha[pair * 4] | (alpha[pair * 4 + 1] << 4)
                    | (alpha[pair * 4 + 2] << 8) | (alpha[pair * 4 + 3] << 12));
            Vram.Write(928, 256 + 8 * gear, 16, 8, opacity);
            gear++;
        }
        var nameplates = Program.NameplateClut();
        // The nameplate CLUT row at (928, 272) is the one Hud uses for the name sprites.
        Vram.Write(928,
            272, nameplates.Length, 1, nameplates);
    }

    /// <summary>A bar corner, mirrored for the right-hand side.</summary>
    private uint BarPoint(int side, int a, int b)
        => side != 0
            ? Xy(218 - a, 32 - b)
            : Xy(a + 103, b + 6);

    /// <summary>The health bar, cut at the given value.</summary>
    private void Bar(int side, int value, uint colour)
    {
        // Requires HudStart to have filled _bar, and Hud calls it first.
        var full = _bar!;
        // Copies each piece's four vertices so cutting the last piece leaves the shared _bar
        // untouched.
        var quads = new (int X, int Y)[Pieces.Length][];
        for (var quad = 0; quad < Pieces.Length; quad++)
        {
            quads[quad] = new (int X, int Y)[4];
            for (var vertex = 0; vertex < 4; vertex++)
                quads[quad][vertex] = full[Pieces[quad][vertex]];
        }
        int count = 1;
        // value chooses how many pieces are drawn and cuts the right edge of the last one.
        // Example: value 64 draws two pieces and sets piece 1's lower-right corner to (58, 12).
        if (value < 56)
        {
            quads[0][1].X = value;
            quads[0][3].X = value - 4;
        }
        else if (value < 72)
        {
            count = 2;
            var extension = value - 56;
            quads[1][1].X = value;
            quads[1][3].X = value - 4 - (extension >> 2);
            quads[1][3].Y = 8 + (extension >> 1);
        }
        else
        {
            count = 3;
            quads[2][1].X = value;
            quads[2][3].X = value - 8;
        }
        for (var piece = 0; piece < count; piece++)
        {
            var coordinates = quads[piece];
            Link(new MenuPacket(0x2800_0000 | colour,
                BarPoint(side, coordinates[0].X, coordinates[0].Y), BarPoint(side, coordinates[1].X, coordinates[1].Y),
                BarPoint(side, coordinates[2].X, coordinates[2].Y), BarPoint(side, coordinates[3].X, coordinates[3].Y)));
        }
    }

    /// <summary>The enough-HP-or-heat-cost test.</summary>
    private static bool CanPay(BattlingFighter fighter)
    {
        var cost = fighter.Heat + fighter.ShotHeat;
        // Example: a cost of 4181 gives (4181 − 4081) / 20 = 5, so the fighter can pay only with
        // more than 5 Hp.
        return cost <= 4096
            || (cost - 4081) / 20 < fighter.Hp;
    }

    /// <summary>The whole status overlay: win stars, heat markers, frames, gear panels, gauges and health bars.</summary>
    public void Hud(BattlingFighter first, BattlingFighter second, int firstWins, int secondWins, int verticalBlanks)
    {
        static uint Texel(int tu, int tv) => (uint)((tu & 255) | ((tv & 255) << 8));
        HudStart();
        // Three vertex triples, one triangle per star. Side 1 mirrors them by 320 − x, and star 1
        // gets a one-pixel nudge.
        int[,] starts = { { 20, 32, 28, 32, 28, 40 },
                          { 19, 32, 19, 41, 27, 41 },
                          { 19, 50, 19, 42, 27, 42 } };
        var wins = new[] { firstWins, secondWins };
        for (int side = 0; side < 2; side++)
            for (var star = 0; star < 3; star++)
                if (wins[side] > star)
                {
                    var x = starts[star, 0]; var y = starts[star, 1];
                    var x2 = starts[star, 2]; var y2 = starts[star, 3];
                    var x3 = starts[star, 4]; var y3 = starts[star, 5];
                    if (side == 1) { x = 320 - x; x2 = 320 - x2; x3 = 320 - x3; if (star == 1) { y--; x3--; } }
                    Link(new MenuPacket(0x2000_ff00u, Xy(x, y), Xy(x2, y2), Xy(x3, y3)));
                }
        (BattlingFighter Fighter, int Side)[] pips = [(first, 0), (second, 1)];
        foreach (var (fighter, side) in pips)
            if (fighter.Heat >= 4096 - fighter.ShotHeat)
            {
                var colour = CanPay(fighter) ? 0x2800_ffffu : 0x2800_00ffu;
                Link(side == 0
                    ? new MenuPacket(colour, Xy(6, 50), Xy(10, 54),
                        Xy(6, 76), Xy(10, 72))
                    : new MenuPacket(colour, Xy(314, 50), Xy(310, 54),
                        Xy(314, 76), Xy(310, 72)));
            }
        var panelX = 6;
        var panelY = 7;
        var frameWidth = _frameWidth;
        var frameHeight = _frameHeight;
        var frameU = _frameU;
        var frameV = _frameV;
        Link(new MenuPacket(0x2d00_0000u, Xy(panelX, panelY),
            _frameTexel | Texel(frameU, frameV), Xy(panelX + frameWidth, panelY),
            _framePage | Texel(frameU + frameWidth, frameV), Xy(panelX, panelY + frameHeight),
            Texel(frameU, frameV + frameHeight), Xy(panelX + frameWidth, panelY + frameHeight),
            Texel(frameU + frameWidth, frameV + frameHeight)));
        var panelRight = 314;
        // The right frame swaps its screen X edges to mirror the image, with U shifted by one
        // texel.
        Link(new MenuPacket(0x2d00_0000u, Xy(panelRight, panelY),
            _frameTexel | Texel(frameU - 1, frameV), Xy(panelRight - frameWidth, panelY),
            _framePage | Texel(frameU + frameWidth - 1, frameV), Xy(panelRight, panelY + frameHeight),
            Texel(frameU - 1, frameV + frameHeight), Xy(panelRight - frameWidth, panelY + frameHeight),
            Texel(frameU + frameWidth - 1, frameV + frameHeight)));
        // Face sprites use the CLUT rows that GearHud wrote at VRAM rows 502 and 503.
        Link(new MenuPacket(0x6500_0000u, Xy(7, 9), (uint)(MenuPacket.Clut(0, 502) << 16), Xy(22, 22)));
        Link(new MenuPacket(0x6500_0000u, Xy(291, 9), (uint)(MenuPacket.Clut(0, 503) << 16 | 32), Xy(22, 22)));
        // Each draw-mode word follows the sprites it serves, because emission runs newest first.
        Link(new MenuPacket(0xe100_0200u | (uint)MenuPacket.Page(1, 0, 896, 256)));
        var nameClut = (uint)(MenuPacket.Clut(928, 272) << 16);
        Link(new MenuPacket(0x6500_0000u, Xy(30, 11), nameClut | 128,
            Xy(64, 8)));
        Link(new MenuPacket(0x6500_0000u, Xy(227, 21), nameClut | 0x880,
            Xy(64, 8)));
        Link(new MenuPacket(0xe100_0200u | (uint)MenuPacket.Page(0, 0, 896, 256)));
        (BattlingFighter Fighter, int Side)[] gauges = [(second, 1), (first, 0)];
        foreach (var (fighter, side) in gauges)
        {
            // Heat up to 4096 maps to 0–64 gauge rows. Heat 2048 gives gauge 32, so the top edge
            // is 64 and drawnTop is _gaugeV + 32, masked to 255.
            var gauge = fighter.Heat >> 6;
            // From gauge 57 upward the intensity cycles with the vertical-blank count and repeats
            // every 32 blanks.
            var intensity = (uint)(gauge < 57 ? 255 : (verticalBlanks * 8) & 255);
            var top = 96 - gauge;
            var drawnTop = _gaugeV - (gauge - 64) & 255;
            var bottom = _gaugeV + 64;
            var x = side == 0 ? 6 : 314;
            var x2 = side == 0 ? 18 : 302;
            var u = side == 0 ? _gaugeU : _gaugeU - 1;
            Link(new MenuPacket(0x2c00_0000u | intensity,
                Xy(x, top), _gaugeClutTexel | Texel(u, drawnTop),
                Xy(x2, top), (uint)(_gaugePage << 16) | Texel(u + 12, drawnTop),
                Xy(x, 96), Texel(u, bottom),
                Xy(x2, 96), Texel(u + 12, bottom)));
        }
        Link(new MenuPacket(0x2800_0000u, Xy(30, 9), Xy(99, 9),
            Xy(30, 20), Xy(94, 20)));
        Link(new MenuPacket(0x2800_0000u, Xy(290, 19), Xy(227, 19),
            Xy(290, 30), Xy(222, 30)));
        Link(new MenuPacket(0x4c00_0000u, Xy(29, 7), Xy(230, 7), Xy(222, 22),
            Xy(167, 22), 0x5555_5555u, 0, 0x4c00_0000u, Xy(167, 22), Xy(155, 14),
            Xy(99, 14), Xy(103, 7), 0x5555_5555u));
        Link(new MenuPacket(0x4c00_0000u, Xy(289, 31), Xy(91, 31),
            Xy(99, 16), Xy(154, 16), 0x5555_5555u, 0, 0x4c00_0000u, Xy(154, 16),
            Xy(166, 24), Xy(222, 24),
            Xy(218, 31), 0x5555_5555u));
        // Current health is linked first, so the flash bar linked after it is emitted ahead of it.
        Bar(0, first.HpBar, 0x0000_00ff);
        Bar(1, second.HpBar, 0x0000_00ff);
        foreach (var (fighter, side) in pips)
        {
            var flash = fighter.HpBarFlash;
            if (flash != 0)
            {
                // Example: flash 128 gives wash 128, red 48, green 64 and amount (48 + 127) & 255
                // = 175.
                var wash = 256 - flash;
                var red = 3 * wash >> 3;
                var green = wash >> 1;
                var amount = (red + (flash * 255 >> 8)) & 255;
                Bar(side, fighter.PreviousHpBar, (uint)(amount | (red << 8) | (green << 16)));
            }
        }
        // Redraw the full bar outline on both sides.
        var source = _bar!;
        // Six passes cover all three pieces on each side: piece / 3 picks the side and piece % 3
        // the piece.
        for (var piece = 0; piece < 6; piece++)
        {
            var side = piece / 3;
            var indices = Pieces[piece % 3];
            Link(new MenuPacket(0x2880_6060u,
                BarPoint(side, source[indices[0]].X, source[indices[0]].Y), BarPoint(side, source[indices[1]].X, source[indices[1]].Y),
                BarPoint(side, source[indices[2]].X, source[indices[2]].Y), BarPoint(side, source[indices[3]].X, source[indices[3]].Y)));
        }
        Link(new MenuPacket(0xe100_0240));
    }

    /// <summary>
    /// Null until Capture, and never cleared by BeginFrame.
    /// </summary>
    private ushort[] _captured;
    /// <summary>
    /// Both are null when the fire is stopped, and FireRunning tests the new grid.
    /// </summary>
    private short[] _fireOld, _fireNew;
    private readonly byte[] _fireImage = new byte[FireWidth * 48];
    /// <summary>
    /// Per-buffer colour of up to 10 portraits, kept so a neutral frame can reuse the last shade
    /// set on that buffer.
    /// </summary>
    private readonly uint[,] _portraitColours = new uint[2, 10];
    private ushort[] _fireClut;
    /// <summary>
    /// Null until HudStart reads the eight bar vertices.
    /// </summary>
    private (int X, int Y)[] _bar;
    private uint _frameTexel, _framePage, _gaugeClutTexel;
    private int _frameU, _frameV, _frameWidth, _frameHeight;
    private int _gaugeU, _gaugeV, _gaugePage;

    /// <summary>
    /// Vertex indices into _bar for the three bar pieces. Neighbouring pieces share vertices 7 and
    /// 4, and 6 and 3.
    /// </summary>
    private static readonly int[][] Pieces = [[0, 7, 5, 4], [7, 6, 4, 3], [6, 1, 3, 2]];

    private static readonly int[] HelpY = [180, 195];
}
