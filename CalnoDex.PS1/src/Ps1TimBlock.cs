using System;
using System.Buffers.Binary;
using System.IO;

namespace CalnoDex.PS1;

/// <summary>One VRAM transfer inside a TIM: where the words land and the raw 16-bit units to send.</summary>
public readonly record struct TimBlock(int X, int Y, int Width, int Height, ReadOnlyMemory<byte> Words);

/// <summary>A PlayStation TIM picture's framing: <c>word[0]</c> is the magic 0x10, the flag word's low three bits
/// are the pixel mode and bit 3 says a CLUT block precedes the pixel block.
/// </summary>
public sealed class Ps1TimBlock
{
    /// <summary>Pixel mode from the flag word's low three bits.</summary>
    public int PixelMode { get; }
    public TimBlock? Clut { get; }
    public TimBlock Pixels { get; }
    /// <summary>Bytes the image occupies in the file.</summary>
    public int Length { get; }

    public Ps1TimBlock(byte[] file, int start)
    {
        // AsMemory throws if start lies past the array's end.
        var data = file.AsMemory(start);
        // The whole first word must be 0x10, a tighter test than Ps1Tim.Parse makes.
        if (data.Length < 8 || BinaryPrimitives.ReadUInt32LittleEndian(data.Span) != 0x10)
            throw new InvalidDataException("TIM: missing magic 0x10.");
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data.Span[4..]);
        // Only bits 0-3 may be set.
        if ((flags & ~0xFu) != 0) throw new InvalidDataException($"TIM: unknown flag bits {flags:#x}.");
        // No further range check, so 0-7 can be returned.
        PixelMode = (int)flags & 7;

        int offset = 8;
        if ((flags & 8) != 0) Clut = ReadBlock(data, ref offset);
        Pixels = ReadBlock(data, ref offset);
        // Length is 8 plus both block lengths, so start + Length is where the next item begins.
        Length = offset;
    }

    public static Ps1TimBlock Read(byte[] file, int start = 0) =>
        new(file, start);

    private static TimBlock ReadBlock(Memory<byte> data, ref int offset)
    {
        if (offset + 12 > data.Length) throw new InvalidDataException("TIM: truncated block header.");
        var h = data.Span;
        int length = BinaryPrimitives.ReadInt32LittleEndian(h[offset..]);
        int x = BinaryPrimitives.ReadUInt16LittleEndian(h[(offset + 4)..]);
        int y = BinaryPrimitives.ReadUInt16LittleEndian(h[(offset + 6)..]);
        int width = BinaryPrimitives.ReadUInt16LittleEndian(h[(offset + 8)..]);
        int height = BinaryPrimitives.ReadUInt16LittleEndian(h[(offset + 10)..]);
        // The length field must match the payload exactly: a 16x1 CLUT needs 12 + 32 = 44.
        if (length != 12 + 2 * width * height || offset + length > data.Length)
            throw new InvalidDataException($"TIM: block size {length} does not match {width}x{height} words.");
        // Words points into the caller's array; nothing is copied.
        var block = new TimBlock(x, y, width, height, data.Slice(offset + 12, width * height * 2));
        offset += length;
        return block;
    }
}
