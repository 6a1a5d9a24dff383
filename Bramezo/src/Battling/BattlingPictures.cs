/*
 * Builds battle graphics from the program's shared TIM textures. The constructor uploads every
 * texture into an emulated VRAM and patches a few palette entries. Tim then decodes any texture
 * back out of that VRAM, and Hud colours index-based gauge and nameplate pixels. Terrain turns a
 * 128×128 grid of cell words into a textured triangle mesh plus a tile atlas, with CornerTexel and
 * the tile pages shared between atlas building and mesh texturing.
 */
using System.Numerics;
using Bramezo.Disc;

namespace Bramezo.Battling;

public sealed class BattlingPictures
{
    public const int FontTim = 14;
    public const int GaugeFrameTim = 21;
    public const int EtherGaugeTim = 22;
    public const int PointerTim = 23;
    public const int TileSize = 16;
    public const int TileGutter = 8;
    private readonly PsxTim[] _tims;
    public readonly PsxVram Vram = new();

    public BattlingPictures(BattlingProgram program)
    {
        Program = program;
        _tims = program.CommonTextures();
        foreach (var tim in _tims)
            Vram.Upload(tim);
        // The low halves of the words at 0x8007E6C0 and 0x8007E6C8 become CLUT entries below. The
        // neighbouring words are checked against exact values first, and construction fails if any
        // differs.
        if (program.Word(0x8007E6C4) != 0xA4620004 ||
            program.Word(0x8007E6CC) != 0xA4600000 ||
            program.Word(0x8007E6D0) != 0xA4620006 ||
            program.Word(0x8007E6C0) >> 16 != 0x2402 ||
            program.Word(0x8007E6C8) >> 16 != 0x2402)
            throw new InvalidDataException("Unexpected Battling font CLUT setup.");
        // These patches run after every upload, so uploaded CLUT data cannot overwrite them.
        SetClut(FontTim, 0, 0x0000);
        SetClut(FontTim, 2, (ushort)program.Word(0x8007E6C0));
        SetClut(FontTim, 3, (ushort)program.Word(0x8007E6C8));
        SetClut(GaugeFrameTim, 0, 0x0000);
        SetClut(GaugeFrameTim, 1, 0x8000);
        SetClut(PointerTim, 0, 0x0000);
        SetClut(PointerTim, 2, 0x8000);
        SetClut(PointerTim, 3, 0xFFFF);
    }

    public PsxTim CommonTim(int index) => _tims[index];

    /// <summary>
    /// Writes one 16-bit colour at column index of the TIM's CLUT row in VRAM, and throws if the
    /// TIM has no CLUT.
    /// </summary>
    private void SetClut(int tim, int index, ushort word)
    {
        var clut = _tims[tim].Clut ?? throw new InvalidDataException(
            $"Battling TIM {tim} has no CLUT.");
        Vram.Write(clut.X + index, clut.Y, 1, 1, [word]);
    }

    public RgbaImage Tim(int index)
    {
        var tim = _tims[index];
        // The low two mode bits give depth: 0 is 4-bit, 1 is 8-bit, 2 is 16-bit direct colour, and
        // 3 is refused.
        int bpp = tim.PixelMode & 3;
        if (bpp > 2) throw new InvalidDataException(
            $"Battling TIM {index} has pixel mode {tim.PixelMode}.");
        // Pixels.Width counts 16-bit VRAM words, so the texel width is 4, 2 or 1 times it; for
        // example, 64 words at 4-bit give 256 texels.
        int width = tim.Pixels.Width * (4 >> bpp);
        // Packs the CLUT position as X/16 | Y<<6, so a CLUT at (32, 480) gives 2 | 30720 = 30722.
        int clut = tim.Clut is { } block ? block.X / 16 | block.Y << 6 : 0;
        return bpp == 2
            ? Vram.DecodeDirect(tim.Pixels.X, tim.Pixels.Y, tim.Pixels.Width, tim.Pixels.Height)
            : Vram.DecodeSpan(tim.Pixels.X, tim.Pixels.Y, width, tim.Pixels.Height, bpp, clut);
    }

    public (RgbaImage ether, RgbaImage names) Hud(BattlingGearFile gear)
    {
        var (actions, ether, names) = gear.HudImages();
        var nameClut = Program.NameplateClut();
        var etherImage = new RgbaImage(EtherGaugeTim, EtherGaugeTim);
        var nameImage = new RgbaImage(64, 8);
        // Each index becomes four RGBA bytes at i*4. Ether indices select from the actions colours
        // and name indices from the nameplate CLUT.
        for (int i = 0; i < ether.Length; i++)
            PsxVram.Color(actions[ether[i]], etherImage.Pixels.AsSpan(i * 4, 4));
        for (int i = 0; i < names.Length; i++)
            PsxVram.Color(nameClut[names[i]], nameImage.Pixels.AsSpan(i * 4, 4));
        return (etherImage, nameImage);
    }

    /// <summary>
    /// Bits 20-23 and 28-31 give the tile's U and V base, each a multiple of 16. Bits 16-17 pick
    /// one of four 8-byte groups in corners, which holds a U,V offset pair per corner. For example,
    /// an upper half of 0x52A1 with corner 2 gives base (160, 80) and index 8 + 4 = 12.
    /// </summary>
    public static (int U, int V) CornerTexel(uint word, int corner, ReadOnlySpan<byte> corners)
    {
        int local = (int)word >>> 16 & 0xF0F0;
        int index = ((int)word >>> 16 & 3) * 8 + corner * 2;
        return (local & 0xff | corners[index], local >> 8 | corners[index + 1]);
    }

    public static readonly int[] TilePageTims = [17, 18, 19, 20];

    public (float[] Vertices, float[] Coords, int[] Indices, RgbaImage Atlas) Terrain(BattlingTerrain terrain)
    {
        // Tile identity is the page in bits 18-19, the column in bits 20-23 and the row in bits
        // 28-31.
        static (int page, int u, int v) Key(uint word) =>
            ((int)(word >>> 18) & 3, (int)(word >>> 20) & 15, (int)(word >>> 28));
        // Returns the smallest power of two above value: 6 gives 8, and 7 also gives 8.
        static int PowerFloor(int value) =>
            value > 0 ? 1 << (32 - BitOperations.LeadingZeroCount((uint)value)) : 1;
        var table = Program.CornerTable();
        var unique = new SortedSet<(int Page, int Column, int Row)>();
        // Only 127×127 cells become quads, because row and column 127 only supply far-corner
        // heights.
        for (int row = 0; row < 127; row++)
            for (int column = 0; column < 127; column++)
                unique.Add(Key(terrain.Cell(row * 128 + column)));
        const int tileSize = 32;
        int count = unique.Count;
        // For 50 unique tiles, ceil(sqrt 50) = 8 gives 8 columns and ceil(50/8) = 7 gives 8 rows,
        // so the atlas is 256×256.
        int columns = PowerFloor((int)Math.Ceiling(Math.Sqrt(count)) - 1);
        int rows = PowerFloor((count + columns - 1) / columns - 1);
        var atlas = new RgbaImage(columns * tileSize, rows * tileSize);
        var images = new Dictionary<(int Page, int Column, int Row), (int X, int Y)>();
        var pages = new RgbaImage[TilePageTims.Length];
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i] = Tim(TilePageTims[i]);
            if (pages[i].Width != 256 || pages[i].Height != 256)
                throw new InvalidDataException("Unexpected Battling tile page.");
        }
        int page = 0;
        foreach (var key in unique)
        {
            int x = page % columns * tileSize;
            int y = page / columns * tileSize;
            page++;
            // Each 16×16 tile is padded by 8 on every side into its 32-pixel slot, and images
            // records the inner tile origin.
            atlas.Paste(pages[key.Page].Crop(key.Column * 16, key.Row * 16, 16, 16)
                .EdgePadded(8), x, y);
            images[key] = (x + 8, y + 8);
        }
        int maximumQuads = 127 * 127;
        var vertices = new float[maximumQuads * 4 * 3];
        var coords = new float[maximumQuads * 4 * 2];
        var indices = new int[maximumQuads * 6];
        int vertexCount = 0, indexCount = 0;
        for (int row = 0; row < 127; row++)
            for (int column = 0; column < 127; column++)
            {
                uint word = terrain.Cell(row * 128 + column);
                var (atlasX, atlasY) = images[Key(word)];
                int firstVertex = vertexCount;
                for (int corner = 0; corner < 4; corner++)
                {
                    int x = corner & 1, z = corner >> 1;
                    // The low 16 bits of each corner's cell word are its signed height, negated
                    // below.
                    short height = (short)terrain.Cell((row + z) * 128 + column + x);
                    // Each cell spans 4 units in X and Z.
                    vertices[vertexCount * 3] = (column + x) * 256 / 64f;
                    vertices[vertexCount * 3 + 1] = -height / 64f;
                    vertices[vertexCount * 3 + 2] = (row + z) * 256 / 64f;
                    var (local, v) = CornerTexel(word, corner, table);
                    // Only the offset within the tile is kept, since the tile's position in the
                    // atlas replaces the page base; the added .5 samples texel centres.
                    coords[vertexCount * 2] = (atlasX + (local & 15) + .5f) / atlas.Width;
                    coords[vertexCount * 2 + 1] = (atlasY + (v & 15) + .5f) / atlas.Height;
                    vertexCount++;
                }
                // Two triangles sharing the 0-3 diagonal, with corner 0 at (0,0), 1 at (1,0), 2 at
                // (0,1) and 3 at (1,1).
                ReadOnlySpan<int> order = [0, 3, 1, 0, 2, 3];
                foreach (int vertex in order) indices[indexCount++] = firstVertex + vertex;
            }
        return (vertices, coords, indices, atlas);
    }

    public readonly BattlingProgram Program;
}
