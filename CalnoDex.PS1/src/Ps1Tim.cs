/*
 * Parses a TIM image held in a byte array and decodes its pixels to RGBA. Parse checks the header
 * and the optional CLUT and pixel block headers against the array's length, reads the CLUT
 * entries, and records where the pixel words start. Decode reads pixels straight from that stored
 * array, so the array must stay unchanged while the object is in use. Indexed pixels are looked up
 * in the CLUT, and 16-bit pixels are converted by Ps1Color.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using CalnoDex.Imaging;

namespace CalnoDex.PS1;
/// <summary>A PlayStation 1 TIM image: an 8-byte header {id 0x10, flags} and up to two blocks of {byte length,
/// VRAM x/y, width in 16-bit units, height}; the flags say whether a CLUT block leads the pixel block and at which
/// bit depth the pixels are packed.
/// Widths count 16-bit words, so 4 and 8 bpp images come out four and two times as wide once the indices are split
/// into nibbles and bytes.</summary>
public sealed class Ps1Tim
{
    /// <summary>
    /// The caller's array itself; PixelDataOffset is an absolute index into it, not relative to the
    /// TIM's start offset.
    /// </summary>
    private readonly byte[] _data;

    public int BitsPerPixel { get; }            // 4, 8, 16 or 24
    public bool HasClut { get; }
    public ushort ClutX { get; }
    public ushort ClutY { get; }
    public ushort ClutWidth { get; }
    public ushort ClutHeight { get; }
    public ushort[] Clut { get; }
    public ushort ImageX { get; }
    public ushort ImageY { get; }
    public ushort VramWidth { get; }            // the block's raw width field, in 16-bit units
    public ushort Height { get; }

    /// <summary>
    /// Turns the word width into pixels. For example, VramWidth 16 at 4 bpp gives 64 pixels, and
    /// VramWidth 30 at 24 bpp gives 60 bytes, which is 20 pixels.
    /// </summary>
    public int PixelWidth => BitsPerPixel switch { 4 => VramWidth * 4, 8 => VramWidth * 2, 24 => VramWidth * 2 / 3, _ => VramWidth };
    public int PixelDataOffset { get; }
    public int PixelDataLength { get; }

    /// <summary>
    /// Private, so instances come only from Parse, after its bounds checks.
    /// </summary>
    private Ps1Tim(byte[] data, int bpp, bool hasClut, ushort clutX, ushort clutY, ushort clutW, ushort clutH, ushort[] clut,
        ushort imageX, ushort imageY, ushort vramWidth, ushort height, int pixelOffset, int pixelLength)
    {
        _data = data;
        BitsPerPixel = bpp;
        HasClut = hasClut;
        ClutX = clutX; ClutY = clutY; ClutWidth = clutW; ClutHeight = clutH;
        Clut = clut;
        ImageX = imageX; ImageY = imageY; VramWidth = vramWidth; Height = height;
        PixelDataOffset = pixelOffset; PixelDataLength = pixelLength;
    }

    public static Ps1Tim Parse(byte[] data, int offset = 0)
    {
        // 20 bytes is the 8-byte file header plus one 12-byte block header, the least a TIM can
        // be.
        if (offset < 0 || offset + 20 > data.Length)
            throw new InvalidDataException("TIM data is truncated.");
        // Only the low byte of the id word is compared, so the upper three bytes may hold
        // anything.
        if ((BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) & 0xFF) != 0x10)
            throw new InvalidDataException("Not a PlayStation 1 TIM image (expected magic 0x10).");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4));
        int bpp = (flags & 3) switch { 0 => 4, 1 => 8, 2 => 16, 3 => 24, _ => throw new InvalidDataException("Unsupported TIM pixel mode.") };
        // Bit 3 is independent of the two mode bits; when it is set, a CLUT block comes before the
        // pixel block.
        bool hasClut = (flags & 8) != 0;

        int pos = offset + 8;
        ushort clutX = 0, clutY = 0, clutW = 0, clutH = 0;
        ushort[] clut = [];
        if (hasClut)
        {
            if (pos + 12 > data.Length) throw new InvalidDataException("TIM CLUT header is truncated.");
            int len = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
            // The length field counts the block's own 12-byte header, so anything under 12 cannot
            // be valid.
            if (len < 12 || pos + len > data.Length) throw new InvalidDataException("TIM CLUT block is truncated.");
            clutX = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 4));
            clutY = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 6));
            clutW = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 8));
            clutH = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 10));
            // Two bytes per entry after the header. For example, len 44 gives 16 entries, and an
            // odd trailing byte is ignored.
            int entries = (len - 12) / 2;
            clut = new ushort[entries];
            for (int i = 0; i < entries; i++)
                clut[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 12 + i * 2));
            // The pixel block is expected to start right where the CLUT block ends.
            pos += len;
        }

        if (pos + 12 > data.Length) throw new InvalidDataException("TIM pixel header is truncated.");
        int blockLen = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
        if (blockLen < 12 || pos + blockLen > data.Length) throw new InvalidDataException("TIM pixel block is truncated.");
        ushort x = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 4));
        ushort y = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 6));
        ushort w = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 8));
        ushort h = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos + 10));
        // Widened to long because 65535 × 2 × 65535 overflows int. The check ensures h rows of w
        // 16-bit words fit in the block body.
        if ((long)w * 2 * h > blockLen - 12)
            throw new InvalidDataException("TIM pixel block is smaller than its width and height.");

        return new Ps1Tim(data, bpp, hasClut, clutX, clutY, clutW, clutH, clut, x, y, w, h, pos + 12, blockLen - 12);
    }

    /// <summary>Decode to RGBA; <paramref name="paletteRow"/> picks the CLUT row for indexed images.</summary>
    public RasterImage Decode(int paletteRow = 0)
    {
        int width = PixelWidth;
        var image = new RasterImage(width, Height);
        int bytesPerRow = VramWidth * 2;
        // Each CLUT row holds ClutWidth entries. For example, row 2 of a 16-wide CLUT starts at
        // entry 32.
        int clutBase = paletteRow * ClutWidth;

        for (int row = 0; row < Height; row++)
        {
            // The row stride is always VramWidth × 2 bytes, whatever the bit depth.
            int rowOffset = PixelDataOffset + row * bytesPerRow;
            for (int col = 0; col < width; col++)
            {
                Rgba32 color;
                if (BitsPerPixel == 4)
                {
                    byte packed = _data[rowOffset + (col >> 1)];
                    // The even column takes the low nibble and the odd column the high nibble of
                    // the same byte.
                    int index = (col & 1) == 0 ? packed & 0xF : packed >> 4;
                    // An index that runs past the CLUT's end yields the default color instead of
                    // throwing.
                    color = clutBase + index < Clut.Length ? Ps1Color.ToRgba32(Clut[clutBase + index]) : default;
                }
                else if (BitsPerPixel == 8)
                {
                    int index = _data[rowOffset + col];
                    color = clutBase + index < Clut.Length ? Ps1Color.ToRgba32(Clut[clutBase + index]) : default;
                }
                else if (BitsPerPixel == 16)
                    color = Ps1Color.ToRgba32(BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(rowOffset + col * 2)));
                else
                {
                    // Three bytes per pixel are passed in file order to Rgba32's three-argument
                    // constructor.
                    int p = rowOffset + col * 3;
                    color = new Rgba32(_data[p], _data[p + 1], _data[p + 2]);
                }
                image.SetPixel(col, row, color);
            }
        }

        return image;
    }
}
