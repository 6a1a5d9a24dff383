using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Bramezo.Disc;

/// <summary>
/// Lays dialogue-font glyphs into 4-bit label strips, the way the text routine at 80034eac does:
/// 13 rows of halfwords, four texels to a word, each glyph stamped at a 4-pixel column. A strip
/// carries two texts at once: plane 0 fills bits 0-1 of each nibble and plane 1 bits 2-3, so the
/// even and odd text CLUTs each show one of them. In a plane the ink is 1 and its drop shadow,
/// one texel right and down, is 2.
/// </summary>
public static class LabelRaster
{
    /// <summary>The rows of one label strip: a blank row, the 11 glyph rows and the shadow row.</summary>
    public const int Rows = 13;

    // A glyph is 11 rows of two bytes, 16 texels wide; it starts one row down the strip.
    private const int GlyphRows = 11, GlyphBytes = 22, CellTexels = 16, Top = 1;
    private const int Ink = 1, Shadow = 2;

    // The text CLUTs' executable address: the even CLUT is its first 16 colours.
    private const uint PaletteAddress = 0x80050190;

    private static readonly byte[] Blank = new byte[GlyphBytes];

    /// <summary>What a disc lends every label: the fallback glyph and the even text CLUT.</summary>
    private sealed record DiscText(byte[]? Fallback, ushort[] Palette);

    private static readonly ConditionalWeakTable<BramezoDisc, DiscText> Cache = [];

    private static DiscText For(BramezoDisc disc) => Cache.GetValue(disc, static d =>
    {
        byte[] executable = d.Executable();
        int start = BramezoExecutable.FileOffset(executable, PaletteAddress);
        var palette = new ushort[16];
        for (int i = 0; i < palette.Length; i++)
            palette[i] = BinaryPrimitives.ReadUInt16LittleEndian(executable.AsSpan(start + i * 2));
        // The question mark stands in for every code the font has no glyph for.
        var font = BramezoFont.Load(d);
        int code = BramezoText.Encode("?")[0];
        byte[]? fallback = code >= font.Base && code <= font.Highest
            ? font.Data.AsSpan(font.GlyphOffset + (code - font.Base) * GlyphBytes, GlyphBytes).ToArray()
            : null;
        return new DiscText(fallback, palette);
    });

    /// <summary>The glyph drawn for codes outside the disc's font, or null when the font has none.</summary>
    public static byte[]? Fallback(BramezoDisc disc) => For(disc).Fallback;

    /// <summary>
    /// One glyph's 22 bytes. A lead pair (lead, code) is font code Lead + (lead - Lead) * 256 +
    /// code, the same numbering the text codec gives wide characters. A code outside the font
    /// takes the fallback, else draws blank.
    /// </summary>
    public static ReadOnlySpan<byte> Glyph(BramezoFont font, int lead, int code, byte[]? fallback)
    {
        int index = lead == 0 ? code : font.Lead + (lead - font.Lead) * 256 + code;
        if (index < font.Base || index > font.Highest)
            return fallback ?? Blank;
        return font.Data.AsSpan(font.GlyphOffset + (index - font.Base) * GlyphBytes, GlyphBytes);
    }

    /// <summary>The codes that end a label's one line: the terminator, a line or page break and a pause.</summary>
    private static bool EndsLine(byte code) => code is 0 or 1 or 2 or 3;

    /// <summary>A glyph's advance in 4-pixel columns, by the same rule as the dialogue window.</summary>
    public static int Advance(BramezoFont font, int lead, int code) => lead == 0
        ? code - font.Base < font.Narrow ? 2 : 3
        : lead == font.Lead ? code < font.Trail ? 2 : 3 : 3;

    /// <summary>
    /// Stamps one glyph at a 4-pixel column of a strip, in one plane. The glyph's 16-texel cell is
    /// cleared in that plane first, so a strip can be written again without clearing; the other
    /// plane is left as it was.
    /// </summary>
    public static void Stamp(Span<ushort> raster, int rowWords, int column, int plane, ReadOnlySpan<byte> glyph)
    {
        // The cell plus one texel for the shadow of the glyph's last column.
        Span<byte> cells = stackalloc byte[Rows * (CellTexels + 1)];
        cells.Clear();
        for (int row = 0; row < GlyphRows; row++)
        {
            // Texels 0..7 read bits 7..0 of the low byte, texels 8..15 bits 15..8, as the font's
            // own Glyph does.
            int bits = BinaryPrimitives.ReadUInt16LittleEndian(glyph[(row * 2)..]);
            for (int x = 0; x < CellTexels; x++)
                if ((bits & 1 << (x < 8 ? 7 - x : 23 - x)) != 0)
                {
                    cells[(Top + row) * (CellTexels + 1) + x] = Ink;
                    // The shadow never covers ink.
                    ref byte below = ref cells[(Top + row + 1) * (CellTexels + 1) + x + 1];
                    if (below == 0) below = Shadow;
                }
        }
        int shift = (plane & 1) * 2;
        int first = column * 4;
        for (int row = 0; row < Rows; row++)
        {
            int line = row * rowWords;
            for (int x = 0; x <= CellTexels; x++)
            {
                int texel = first + x;
                if (texel < 0 || texel >= rowWords * 4 || line + texel / 4 >= raster.Length) continue;
                byte value = cells[row * (CellTexels + 1) + x];
                // The spill texel past the cell is only ever added to, never cleared.
                if (x == CellTexels && value == 0) continue;
                int bit = texel % 4 * 4 + shift;
                ref ushort word = ref raster[line + texel / 4];
                word = (ushort)(word & ~(3 << bit) | value << bit);
            }
        }
    }

    /// <summary>
    /// Lays one line of text into a strip of <paramref name="rowWords"/> words per row, in one
    /// plane, no wider than <paramref name="width"/> pixels: a glyph that would pass it ends the
    /// line. The text ends at its 0, a break or pause, or its last byte; a lead byte takes the
    /// next byte as its trail. Returns the printed width, four pixels per column.
    /// </summary>
    public static int Render(BramezoFont font, ReadOnlySpan<byte> text, BramezoDisc? disc,
        Span<ushort> raster, int rowWords, int plane, int width)
    {
        byte[]? fallback = disc is null ? null : Fallback(disc);
        int limit = width / 4, column = 0;
        for (int at = 0; at < text.Length && !EndsLine(text[at]);)
        {
            // A label prints no controls: 0f and its operands are passed over.
            if (text[at] == 0x0F)
            {
                at += BattleInterfaceSource.ControlLength(text, at, font.Lead);
                continue;
            }
            int lead = 0, code = text[at], length = 1;
            if (code >= font.Lead)
            {
                // A lead byte with no trail ends the text.
                if (at + 1 >= text.Length) break;
                lead = code;
                code = text[at + 1];
                length = 2;
            }
            int advance = Advance(font, lead, code);
            if (limit < column + advance) break;
            Stamp(raster, rowWords, column, plane, Glyph(font, lead, code, fallback));
            column += advance;
            at += length;
        }
        return column * 4;
    }

    /// <summary>
    /// The whole text as a grid of 13 rows of plane values (0 blank, 1 ink, 2 shadow), at least
    /// as wide as its advance, which is given in pixels.
    /// </summary>
    public static int[,] Cells(BramezoFont font, ReadOnlySpan<byte> text, BramezoDisc? disc, out int advance)
    {
        int columns = 0;
        for (int at = 0; at < text.Length && !EndsLine(text[at]);)
        {
            if (text[at] == 0x0F)
                at += BattleInterfaceSource.ControlLength(text, at, font.Lead);
            else if (text[at] >= font.Lead)
            {
                if (at + 1 >= text.Length) break;
                columns += Advance(font, text[at], text[at + 1]);
                at += 2;
            }
            else columns += Advance(font, 0, text[at++]);
        }
        // Room for the last glyph's whole cell and its shadow.
        int rowWords = columns + 5;
        var raster = new ushort[rowWords * Rows];
        advance = Render(font, text, disc, raster, rowWords, 0, columns * 4);
        var cells = new int[Rows, rowWords * 4];
        for (int row = 0; row < Rows; row++)
            for (int x = 0; x < rowWords * 4; x++)
                cells[row, x] = raster[row * rowWords + x / 4] >> x % 4 * 4 & 3;
        return cells;
    }

    /// <summary>
    /// The text as a picture its advance wide and 13 rows high, coloured by the even text CLUT
    /// from the disc's executable; null for a text that prints nothing.
    /// </summary>
    public static RgbaImage? Render(BramezoFont font, ReadOnlySpan<byte> text, BramezoDisc disc)
    {
        int[,] cells = Cells(font, text, disc, out int advance);
        if (advance == 0) return null;
        ushort[] palette = For(disc).Palette;
        var image = new RgbaImage(advance, Rows);
        for (int row = 0; row < Rows; row++)
            for (int x = 0; x < advance; x++)
                PsxVram.Color(palette[cells[row, x]], image.Pixels.AsSpan((row * advance + x) * 4, 4));
        return image;
    }
}
