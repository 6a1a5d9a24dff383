/*
 * Builds textured terrain triangles for a five-by-five window of map chunks around a target
 * position. Visibility projects each chunk's corners, and when needed each quarter's corners,
 * through Matrix, stores Square's results in Chunks and Tiles, then ORs in a per-quadrant mask.
 * Draw reads those arrays, so Visibility must run first with the same view and target. Draw skips
 * chunks marked -1 and hands each drawn quarter to Tile, which turns a 9x9 grid of height words
 * into up to two triangles per cell. FogCluts writes the faded palette rows that each triangle's
 * clut points into.
 */
using System.Buffers.Binary;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo;

public readonly record struct WorldMapTriangle(
    int Depth, short X0, short Y0, short X1, short Y1, short X2, short Y2,
    ushort Page, ushort Clut, ushort Uv0, ushort Uv1, ushort Uv2);

public sealed partial class WorldMapTerrainDraw
{
    public const uint VisibilityAddress = 0x800983A0U;
    public const uint DrawAddress = 0x8009932CU;
    /// <summary>
    /// Tile stops before a new cell once the list holds this many triangles; the check runs once
    /// per cell, before either of its triangles.
    /// </summary>
    public const int TriangleLimit = 0x7FE;
    /// <summary>
    /// A triangle whose largest projected Z is 0xF00 (3840) or more is dropped.
    /// </summary>
    public const int DepthLimit = 0xF00;
    public const int Window = 5;
    /// <summary>
    /// Number of fade steps made from each source palette row; the clut row for a triangle is
    /// FogRow plus 0 or 32 plus a level from 0 to 31.
    /// </summary>
    public const int FogLevels = 32;
    /// <summary>
    /// First VRAM row of the faded palettes; the two sources fill rows 432 to 463 and 464 to 495.
    /// </summary>
    public const int FogRow = 432;
    private readonly WorldMapPackage _map;
    private readonly (int X, int Z)[] _planes = new (int, int)[4];
    /// <summary>
    /// Four blocks of 100 halves, one block per quadrant, laid out like Tiles and ORed into it at
    /// the end of Visibility.
    /// </summary>
    private readonly short[] _quadrants = new short[4 * Window * Window * 4];
    private readonly ushort[] _pages = new ushort[7];

    /// <summary>
    /// One entry per chunk, row by row from the far z edge; Draw skips any chunk whose entry is -1.
    /// </summary>
    public readonly short[] Chunks = new short[Window * Window];
    /// <summary>
    /// Four entries per chunk, for q 0 to 3: bit 0 of q moves 1024 along x, bit 1 moves 1024 back
    /// along z.
    /// </summary>
    public readonly short[] Tiles = new short[Window * Window * 4];

    public WorldMapTerrainDraw(WorldMapPackage map)
    {
        _map = map;
        WorldMapProgram program = map.Program;
        Expect(program);
        // Each plane keeps two components of the outer product of a pair of vectors read from the
        // program: X and Z for the first two, Y and Z for the last two.
        BattlingVector b = BattlingMath.OuterProduct0(Vector(0x8009BB6CL), Vector(0x8009BB4CL));
        BattlingVector c = BattlingMath.OuterProduct0(Vector(0x8009BB4CL), Vector(0x8009BB7CL));
        BattlingVector d = BattlingMath.OuterProduct0(Vector(0x8009BB8CL), Vector(0x8009BB5CL));
        BattlingVector e = BattlingMath.OuterProduct0(Vector(0x8009BB5CL), Vector(0x8009BB9CL));
        _planes[0] = (b.X, b.Z);
        _planes[1] = (c.X, c.Z);
        _planes[2] = (d.Y, d.Z);
        _planes[3] = (e.Y, e.Z);
        // Reads 400 consecutive halves, matching 4 * 5 * 5 * 4.
        for (int i = 0; i < _quadrants.Length; i++) _quadrants[i] = Half(0x8009B7A8L + i * 2L);
        // Entries 0 to 3 sit at y 0 with x 512, 640, 768, 896; entries 4 to 6 sit at y 256 with x
        // 384, 512, 640.
        for (int i = 0; i < 7; i++) _pages[i] = i < 4
            ? TPage(512 + 128 * i, 0) : TPage(384 + 128 * (i - 4), 256);

        int Word(long address) => (int)program.Code(address);

        // Reads the aligned word holding the half and shifts by 16 when address bit 1 is set, so
        // 0x8009B7AA yields the upper half of the word at 0x8009B7A8.
        short Half(long address) => (short)(program.Code(address & ~3L) >> (int)((address & 2L) * 8L));

        BattlingVector Vector(long address) => new(Word(address), Word(address + 4L), Word(address + 8L));
    }

    /// <summary>
    /// Sets 0x80, puts x / 64 in bits 0 to 3, y's 256 bit in bit 4 and y's 512 bit in bit 11; x
    /// 384, y 256 gives 0x96.
    /// </summary>
    private static ushort TPage(int x, int y) => (ushort)(0x80 | ((y & 256) >> 4) |
        ((x & 1023) >> 6) | ((y & 512) << 2));

    /// <summary>
    /// The constructor calls this before it reads any other code word.
    /// </summary>
    private static void Expect(WorldMapProgram program) => program.Expect("terrain draw",
    [
        (0x800984A4L, 0x304207FFU), (0x800984ACL, 0x2442F000U), (0x8009857CL, 0x24420800U),
        (0x800987C0L, 0x4A480012U), (0x80098960L, 0x24030004U), (0x800986F4L, 0x28420400U),
        (0x80098728L, 0x2463B7A8U), (0x800998CCL, 0x2D3807FEU), (0x80099910L, 0x4A280030U),
        (0x8009992CL, 0x2F0F0140U), (0x80099950L, 0x2F0F00D8U), (0x800999A0L, 0x2DB80F00U),
        (0x800999ACL, 0x4B400006U), (0x800999C4L, 0x2DD81000U), (0x800999E8L, 0x000E71C3U),
        (0x80099A28L, 0x3C0A0700U), (0x80099770L, 0x30621000U), (0x80099794L, 0x00031D43U),
        (0x800997B0L, 0x00021143U), (0x800997C4L, 0x24E70080U), (0x800997DCL, 0x258CFF80U),
        (0x80097934L, 0x24060024U), (0x8009793CL, 0x24050080U), (0x80097930L, 0x24070007U),
        (0x80097B1CL, 0x24040001U), (0x80097B48L, 0x24100180U), (0x80097B4CL, 0x24130100U),
        (0x80097A54L, 0x240301E0U), (0x80097AB4L, 0x240201B0U), (0x80097A84L, 0x24060020U),
        (0x80099444L, 0x2442F000U), (0x80099460L, 0x2442F000U)]);

    /// <summary>
    /// Both Visibility and Draw project through this composition of the view with the program's
    /// base matrix.
    /// </summary>
    public BattlingMatrix Matrix(in BattlingMatrix view)
    {
        BattlingMatrix outer = _map.Program.BaseMatrixValue();
        BattlingMath.Compose(in view, in outer, out BattlingMatrix projection);
        return projection;
    }

    public void Visibility(in BattlingMatrix view, int targetX, int targetZ)
    {
        // Truncates to 16 bits, so window coordinates wrap as shorts.
        static short X(int value) => unchecked((short)value);
        BattlingMatrix projection = Matrix(in view);
        // The target's coordinate after >> 12, kept to 0 to 2047, sets the start, pulled back 4096
        // so the five 2048-wide columns sit around it; targetX 0x5000 gives -5 - 4096 = -4101.
        int x0 = -((targetX >> 12) & 2047) - 4096;
        int z0 = (targetZ >> 12 & 2047) + 4096;
        Span<(int, int)> vertices = stackalloc (int, int)[4];
        for (int z = 0; z < Window; z++)
        {
            int x = x0;
            for (int x5 = 0; x5 < Window; x5++, x += 2048)
            {
                int i = z * Window + x5;
                vertices[0] = (X(x), X(z0));
                vertices[1] = (X(x + 2048), X(z0));
                vertices[2] = (X(x), X(z0 - 2048));
                vertices[3] = (X(x + 2048), X(z0 - 2048));
                int chunk = Square(in projection, vertices);
                Chunks[i] = unchecked((short)chunk);
                // A non-zero chunk result is copied to all four quarters; only a zero result makes
                // each 1024-wide quarter get its own Square test.
                if (chunk != 0) Tiles[i * 4] = Tiles[i * 4 + 1] = Tiles[i * 4 + 2] =
                    Tiles[i * 4 + 3] = unchecked((short)chunk);
                else
                {
                    short u1 = X(x + 1024), v1 = X(z0 - 1024);
                    short x2 = X(x + 2048), z1 = X(z0 - 2048);
                    vertices[0] = (X(x), X(z0)); vertices[1] = (u1, X(z0));
                    vertices[2] = (X(x), v1); vertices[3] = (u1, v1);
                    Tiles[i * 4] = unchecked((short)Square(in projection, vertices));
                    vertices[0] = (u1, X(z0)); vertices[1] = (x2, X(z0));
                    vertices[2] = (u1, v1); vertices[3] = (x2, v1);
                    Tiles[i * 4 + 1] = unchecked((short)Square(in projection, vertices));
                    vertices[0] = (X(x), v1); vertices[1] = (u1, v1);
                    vertices[2] = (X(x), z1); vertices[3] = (u1, z1);
                    Tiles[i * 4 + 2] = unchecked((short)Square(in projection, vertices));
                    vertices[0] = (u1, v1); vertices[1] = (x2, v1);
                    vertices[2] = (u1, z1); vertices[3] = (x2, z1);
                    Tiles[i * 4 + 3] = unchecked((short)Square(in projection, vertices));
                }
            }
            z0 -= 2048;
        }
        // Picks the mask block from which half of the 2048 range each wrapped coordinate lies in:
        // x part 1500 with z part 200 gives quadrant 1.
        int quadrant = ((targetX >> 12 & 2047) >= 1024 ? 1 : 0) |
            ((targetZ >> 12 & 2047) >= 1024 ? 2 : 0);
        // A -1 entry stays -1 after the OR, so quarters marked -1 keep that mark.
        for (int i = 0; i < Tiles.Length; i++) Tiles[i] |= _quadrants[quadrant * 100 + i];
    }

    public void Draw(in BattlingMatrix view, int targetX, int targetZ, (int X, int Z) centre, int clock,
        int phase, int h, int offsetY, GteDepthCue cue, List<WorldMapTriangle> triangles)
    {
        // The list holds only this call's triangles; Tile reads its Count against TriangleLimit.
        triangles.Clear();
        var record = _map.Program.MapRecords[_map.Configuration];
        BattlingMatrix bci = Matrix(in view);
        var matrix = new GteMatrix(bci.M00, bci.M01, bci.M02,
            bci.M10, bci.M11, bci.M12, bci.M20, bci.M21, bci.M22,
            bci.Tx, bci.Ty, bci.Tz);
        int x0 = -((targetX >> 12 & 2047) + 4096);
        int z0 = (targetZ >> 12 & 2047) + 4096;
        // Shared 9x9 vertex buffers, overwritten by every Tile call.
        int[] vx = new int[81], vy = new int[81], vz = new int[81];
        for (int y = 0; y < Window; y++)
        {
            int x = x0;
            for (int i = 0; i < Window; i++, x += 2048)
            {
                int t = y * Window + i;
                if (Chunks[t] == -1) continue;
                // Window column i maps to map column centre.X - 2 + i, passed through PsxMath.Mod
                // with the record's column count; rows do the same with Rows.
                int gx = PsxMath.Mod(centre.X - 2 + i, record.Columns);
                int gy = PsxMath.Mod(centre.Z - 2 + y, record.Rows);
                var chunk = _map.TerrainChunk(gy * record.Columns + gx);
                // When any quarter is -1, only the quarters not marked -1 are drawn; when none is
                // -1, all four are drawn.
                bool visible = Tiles[t * 4] == -1 || Tiles[t * 4 + 1] == -1 ||
                    Tiles[t * 4 + 2] == -1 || Tiles[t * 4 + 3] == -1;
                for (int q = 0; q < 4; q++)
                {
                    if (visible && Tiles[t * 4 + q] == -1) continue;
                    int tileX = unchecked((short)(x + (q & 1) * 1024));
                    int tileZ = unchecked((short)(z0 - (q >> 1) * 1024));
                    // A chunk holds four 324-byte quarters, each 81 four-byte words.
                    Tile(chunk.Slice(q * 324, 324), tileX, tileZ, clock, phase, matrix, h,
                        offsetY, cue, vx, vy, vz, triangles);
                }
            }
            z0 -= 2048;
        }
    }

    private void Tile(ReadOnlySpan<byte> tile, int x0, int z0, int clock, int phase, GteMatrix matrix, int h, int offsetY, GteDepthCue cue, int[] vx, int[] vy, int[] vz, List<WorldMapTriangle> triangles)
    {
        Span<uint> words = stackalloc uint[81];
        for (int i = 0; i < 81; i++) words[i] = BinaryPrimitives.ReadUInt32LittleEndian(tile.Slice(i * 4));
        for (int row = 0; row < 9; row++)
        {
            // Ripple amplitude for this row: twice the sine of phase plus 0x200 per row.
            int wave = BattlingMath.Sin(phase + row * 0x200) * 2;
            for (int column = 0; column < 9; column++)
            {
                uint word = words[row * 9 + column];
                // The low byte is sign-extended and multiplied by 8, so 0xF0 gives -16 * 8 = -128.
                int i = row * 9 + column, height = (int)word << 24 >> 21;
                // Words with bit 0x1000 set add Sin(clock + column * 0x200) * wave >> 20, so the
                // heights move as the clock advances.
                if ((word & 0x1000U) != 0U) height += BattlingMath.Sin(clock + column * 0x200) * wave >> 20;
                // Points are 128 apart, so nine of them span one 1024-wide quarter.
                vx[i] = unchecked((short)(x0 + column * 128)); vy[i] = unchecked((short)height);
                vz[i] = unchecked((short)(z0 - row * 128));
            }
        }
        for (int row = 0; row < 8; row++)
        {
            for (int column = 0; column < 8; column++)
            {
                if (triangles.Count >= TriangleLimit) return;
                uint word = words[row * 9 + column];
                // Cell corners: i top left, a to its right, d one row on, e diagonal.
                int i = row * 9 + column, a = i + 1, d = i + 9, e = i + 10;
                // Bits 16 to 19 land in bits 4 to 7 and bits 20 to 23 in bits 12 to 15; bits 16 to
                // 23 of 0x3A give 0x30A0.
                int packed = (int)((word >> 12) & 240 | (word >> 8) & 0xF000U);
                // Bits 13 and 14 reorder the four corner offsets (0, +15, +0xF00, +0xF0F) to flip
                // the texture across the cell.
                var (v0, v1, v2, v3) = ((word >> 13) & 3U) switch
                {
                    0 => (packed, packed + 15, packed + 0xF00, packed + 0xF0F),
                    1 => (packed + 15, packed, packed + 0xF0F, packed + 0xF00),
                    2 => (packed + 0xF00, packed + 0xF0F, packed, packed + 15),
                    _ => (packed + 0xF0F, packed + 0xF00, packed + 15, packed)
                };
                // Bit 15 picks the diagonal: set gives triangles (i, e, d) and (a, e, i), clear
                // gives (i, a, d) and (a, e, d).
                bool first = (word & 0x8000U) != 0U;
                int page = (int)((word >> 8) & 7U);
                if (page >= _pages.Length) throw new InvalidDataException($"Terrain word {word:x8} names page 7, past the seven-entry table 8009cd54 (8009980c reads a stray scratch half).");
                // Bit 11 moves the clut into the second block of 32 faded rows, the one built from
                // source row 481.
                int fogRow = (word & 0x800U) != 0U ? FogLevels : 0;
                bool second = Triangle(i, first ? e : a, d, v0, first ? v3 : v1, v2,
                    out bool flagError, page, fogRow);
                // The second triangle is skipped only when projecting the first set bit 31 of a
                // flag.
                if (second || !flagError) Triangle(a, e, first ? i : d, v1, v3,
                        first ? v0 : v2, out _, page, fogRow);
            }
        }
        bool Triangle(int p, int q, int r, int u0, int u1, int u2,
            out bool flagError, int page, int fog)
        {
            var a = FieldProjection.Rtps(matrix, new(vx[p], vy[p], vz[p]), h, 0xA0, offsetY);
            var b = FieldProjection.Rtps(matrix, new(vx[q], vy[q], vz[q]), h, 0xA0, offsetY);
            // Only the third vertex hands cue to Rtps, and its Z feeds the fog rate below.
            var d = FieldProjection.Rtps(matrix, new(vx[r], vy[r], vz[r]), h, 0xA0, offsetY, cue);
            flagError = ((a.Flag | b.Flag | d.Flag) & 0x80000000U) != 0U;
            if (flagError) return false;
            // The low 16 bits of X are tested unsigned, so a triangle is dropped only when all
            // three X values are negative or at least 320; Y does the same against 216.
            if ((a.X & ushort.MaxValue) >= 320U && (b.X & ushort.MaxValue) >= 320U && (d.X & ushort.MaxValue) >= 320U) return false;
            if ((uint)a.Y >= 216U && (uint)b.Y >= 216U && (uint)d.Y >= 216U) return false;
            // The largest Z becomes the triangle's sort depth.
            int depth = Math.Max(a.Z, Math.Max(b.Z, d.Z));
            if (depth >= DepthLimit) return false;
            // Triangles with a NormalClip result of zero or less are not added.
            if (BattlingMath.NormalClip(Xy(a), Xy(b), Xy(d)) <= 0) return false;
            // Capped at 0xFFF so rate >> 7 stays within 0 to 31; a rate of 0x800 gives level 16.
            int rate = Math.Min(cue.Ir0(FieldProjection.Divide(h, d.Z)), 0xFFF);
            // The clut holds the row times 64 with x 0; fog 32 and level 16 select row 480, which
            // gives 0x7800.
            ushort clut = (ushort)((FogRow + fog + (rate >> 7)) << 6);
            triangles.Add(new WorldMapTriangle(depth, unchecked((short)a.X), unchecked((short)a.Y),
                unchecked((short)b.X), unchecked((short)b.Y), unchecked((short)d.X), unchecked((short)d.Y),
                _pages[page], clut, (ushort)u0, (ushort)u1, (ushort)u2));
            return true;
        }

        // Packs X into the low 16 bits and Y into the high 16 bits for NormalClip.
        static int Xy(GteProjection p) => (p.X & ushort.MaxValue) | p.Y << 16;
    }

    public static void FogCluts(WorldMapProgram program, PsxVram vram)
    {
        // Bytes 0, 1 and 2 of this word are the colour that the fade blends each channel toward.
        uint ir = program.Code(0x8009BB48L);
        int a = (int)ir & 0xFF, b = (int)ir >> 8 & 0xFF, c = (int)ir >> 16 & 0xFF;
        var output = new ushort[FogLevels * 256];
        for (int source = 0; source < 2; source++)
        {
            ushort[] original = vram.Read(0, 480 + source, 256, 1);
            for (int level = 0; level < FogLevels; level++)
            {
                // The blend weight rises by 128 per level: level 0 keeps the source colour, level
                // 31 reaches 3968 of 4096.
                int rate = (level << 12) / FogLevels, inverse = 4096 - rate;
                for (int i = 0; i < 256; i++)
                {
                    int value = original[i];
                    // Zero entries stay zero and bit 15 is kept; each 5-bit channel is widened to
                    // 8 bits, blended, and shifted back by 15, so red 31 at level 16 toward 0
                    // gives 248 * 2048 >> 15 = 15.
                    output[level * 256 + i] = value == 0 ? (ushort)0 : (ushort)(value & 0x8000 |
                        ((value & 31) << 3) * inverse + a * rate >> 15 |
                        ((value >> 2 & 248) * inverse + b * rate >> 15) << 5 |
                        ((value >> 7 & 248) * inverse + c * rate >> 15) << 10);
                }
            }
            // The output buffer is filled again for each source before this write, so source 1
            // does not carry over values from source 0.
            vram.Write(0, FogRow + source * FogLevels, 256, FogLevels, output);
        }
    }
}
