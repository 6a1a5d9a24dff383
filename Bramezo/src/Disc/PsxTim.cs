namespace Bramezo.Disc;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Width counts 16-bit words, so in 4bpp data one unit holds four pixels.
/// </summary>
public readonly record struct TimBlock(int X, int Y, int Width, int Height, ReadOnlyMemory<byte> Words);

/// PS1 texture image: magic 0x10, a flags word, an optional CLUT block (flag
/// bit 3), then a pixel block; the pixel format is the low three bits of the
/// flags word.
public sealed class PsxTim
{
    /// 0 = 4bpp CLUT, 1 = 8bpp CLUT, 2 = 15bpp direct, 3 = 24bpp direct, 4 =
    /// mixed (CLUT plus a direct block).
    public int PixelMode { get; }

    public TimBlock? Clut { get; }

    public TimBlock Pixels { get; }

    /// Byte length consumed from the file region.
    public int Length { get; }

    public PsxTim(byte[] file, int start)
    {
        var data = file.AsMemory(start);
        if (data.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(data.Span) != 0x10u)
        {
            throw new InvalidDataException("TIM: missing magic 0x10.");
        }

        var flags = BinaryPrimitives.ReadUInt32LittleEndian(data.Span[4..]);
        // Bits 0-2 are the pixel mode and bit 3 the CLUT flag; any higher bit is rejected.
        if ((flags & ~0x0fu) != 0)
        {
            throw new InvalidDataException($"TIM: unknown flag bits {flags:#x}.");
        }

        PixelMode = (int)(flags & 7);
        var offset = 8;

        TimBlock block()
        {
            if (offset + 12 > data.Length)
            {
                throw new InvalidDataException("TIM: truncated block header.");
            }

            var span = data.Span;
            var size = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
            var x = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 4)..]);
            var y = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 6)..]);
            var width = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 8)..]);
            var height = BinaryPrimitives.ReadUInt16LittleEndian(span[(offset + 10)..]);
            // The size includes the 12-byte block header, so a 16x1 CLUT block is 44 bytes.
            if (size != 12 + (2 * width * height) || offset + size > data.Length)
            {
                throw new InvalidDataException($"TIM: block size {size} does not match {width}x{height} words.");
            }

            // This shares the file's memory, so later changes to the array show through.
            var words = data.Slice(offset + 12, width * height * 2);
            offset += size;
            return new TimBlock(x, y, width, height, words);
        }

        // A CLUT block, when present, comes before the pixel block.
        if ((flags & 8) != 0)
        {
            Clut = block();
        }

        Pixels = block();
        // This lets a caller find whatever follows the TIM.
        Length = offset;
    }

    public static PsxTim Read(byte[] file, int start = 0) => new(file, start);
}
