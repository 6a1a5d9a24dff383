/*
 * Parses a dialogue font: seven little-endian 16-bit header words, then one 22-byte bitmap for
 * each code from Base to Highest. The constructor checks the header once, and Glyph, Atlas and
 * DefinitionJson all index glyphs by code minus Base. Atlas draws glyphs sixteen per row in 16x12
 * cells, and DefinitionJson describes the same cells, so the two layouts must change together.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Bramezo.Disc;

public sealed class BramezoFont
{
    /// Reads and unpacks the dialogue font from the disc.
    public static BramezoFont Load(BramezoDisc disc) => new(BramezoDisc.Unpack(disc.DirectoryFile(1, 4)));

    public BramezoFont(byte[] data)
    {
        Data = data;
        // The seven header words fill the first 14 bytes, so shorter data cannot be read.
        if (data.Length < 14) throw new InvalidDataException("Truncated dialogue font header.");
        Highest = U16(0); GlyphOffset = U16(1); Lead = U16(2); WideOffset = U16(3); Narrow = U16(4); Trail = U16(5);
        Base = U16(6);
        // Glyphs must start right after the header and the first code must be 16; each code
        // through Highest needs 11 rows of 2 bytes, e.g. Highest 100 needs 14 + 85 * 22 = 1884
        // bytes.
        if (GlyphOffset != 14 || Base != 16 || data.Length < GlyphOffset + (Highest - Base + 1) * 0x16)
            throw new InvalidDataException("Unrecognized dialogue font.");
    }

    public byte[] Data { get; }
    public int Highest { get; }
    public int GlyphOffset { get; }
    public int Lead { get; }
    public int WideOffset { get; }
    public int Narrow { get; }
    public int Trail { get; }
    public int Base { get; }

    /// <summary>
    /// Codes in the first Narrow positions after Base advance 8 pixels, the rest 12; e.g. with Base
    /// 16 and Narrow 10, code 25 is narrow and code 26 is wide.
    /// </summary>
    public int Advance(int code) => code - Base < Narrow
        ? 8
        : 12;

    public bool[,] Glyph(int code)
    {
        if (code < Base || code > Highest)
            throw new ArgumentOutOfRangeException(nameof(code), $"Font code {code} is outside {Base}..{Highest}.");
        var mask = new bool[11, 16]; int at = GlyphOffset + (code - Base) * 0x16;
        for (int row = 0; row < 11; row++)
        {
            // Columns 0..7 read bits 7..0 of the low byte, columns 8..15 bits 15..8.
            int bits = BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(at + row * 2));
            for (int x = 0; x < 16; x++) mask[row, x] = (bits & 1 << (x < 8 ? 7 - x : 23 - x)) != 0;
        }
        return mask;
    }

    // Codes from Lead on map into the plane-15 private use area.
    public string DefinitionJson(string texture = "graphics/dialogue.font")
    {
        // Each glyph is 16x11 inside a 16x12 atlas cell.
        const int size = 16, height = 11, cell = 12;
        using var stream = new MemoryStream();
        // The writer is disposed before stream.ToArray so its buffered output is flushed into the
        // stream.
        using (var j = new Utf8JsonWriter(stream))
        {
            j.WriteStartObject();
            j.WriteNumber("schema", 1);
            j.WriteNumber("size", height);
            j.WriteNumber("ascent", height);
            j.WriteNumber("descent", cell - height);
            j.WriteStartObject("glyphs");
            for (int code = Base; code <= Highest; code++)
            {
                int index = code - Base;
                int key = code < Lead ? (int)char.ConvertToUtf32(BramezoText.Character(code), 0)
                    : 0xF0000 + code - Lead;
                j.WriteStartObject(key.ToString());
                j.WriteStartArray("rect");
                // The rect matches the Atlas cell, e.g. index 24 gives x 128, y 12, width 16,
                // height 11.
                j.WriteNumberValue(index % 16 * size); j.WriteNumberValue(index / 16 * cell); j.WriteNumberValue(size);
                j.WriteNumberValue(height);
                j.WriteEndArray();
                j.WriteNumber("advance", Advance(code));
                j.WriteEndObject();
            }
            j.WriteEndObject();
            j.WriteString("texture", texture);
            j.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public RgbaImage Atlas()
    {
        const int size = 16, height = 11;
        // Width is 16 cells of 16 pixels; the height rounds the glyph count up to whole 12-pixel
        // rows, e.g. 41 glyphs need 3 rows and 36 pixels.
        var image = new RgbaImage(16 * size, ((Highest - Base) / 16 + 1) * 12);
        for (int code = Base; code <= Highest; code++)
        {
            int index = code - Base, x = index % 16 * size, y = index / 16 * 12;
            var bits = Glyph(code);
            for (int row = 0; row < height; row++)
                for (int column = 0; column < size; column++)
                    if (bits[row, column])
                    {
                        int pixel = ((y + row) * image.Width + x + column) * 4;
                        // Set bits become opaque white in all four RGBA bytes; other pixels stay
                        // as the image was created.
                        image.Pixels[pixel] = image.Pixels[pixel + 1] = image.Pixels[pixel + 2] = image.Pixels[pixel + 3] = 255;
                    }
        }
        return image;
    }

    ushort U16(int index) => BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(index * 2));
}
