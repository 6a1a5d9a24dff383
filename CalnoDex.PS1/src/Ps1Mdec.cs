/*
 * Decodes MDEC picture data: variable-length DC and AC codes are read from a halfword-swapped
 * bitstream and dequantized into 8x8 row-major blocks, and planar YCbCr pictures can be converted
 * to packed RGB. The AC code list is expanded once, during static initialization, into a
 * 65536-entry table indexed by the next 16 bits, so each code is resolved with one Peek and one
 * lookup. DecodeBlock takes its Bits reader by reference, so successive calls continue where the
 * previous block ended. It keeps per-component DC predictors in the caller's lastDc span.
 */
namespace CalnoDex.PS1;

using System.Buffers.Binary;

/// <summary>
/// Decodes the picture data of MDEC bitstream frames.
/// </summary>
public static class Ps1Mdec
{
    /// <summary>
    /// These sentinels are stored in the Level field of AcTable; every level in AcCodes is
    /// positive, so they cannot collide with a real level.
    /// </summary>
    const int Eob = -1;
    const int Escape = -2;
    /// <summary>
    /// Maps a scan index 0..63 to the row-major position it fills in the block.
    /// </summary>
    static readonly byte[] ZigZag = {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
    /// <summary>
    /// Dequantization multipliers, indexed by row-major position, because DecodeBlock looks them up
    /// after the ZigZag mapping.
    /// </summary>
    static readonly byte[] Quant = {
        8, 16, 19, 22, 26, 27, 29, 34, 16, 16, 22, 24, 27, 29, 34, 37,
        19, 22, 26, 27, 29, 34, 34, 38, 22, 22, 26, 27, 29, 34, 37, 40,
        22, 26, 27, 29, 32, 35, 40, 48, 26, 27, 29, 32, 35, 40, 48, 58,
        26, 27, 29, 34, 38, 46, 56, 69, 27, 29, 35, 38, 46, 56, 69, 83 };

    /// <summary>
    /// Each entry gives a prefix code as a string of bits, the count of zero coefficients skipped
    /// before the value, and the value's magnitude. The sign is a separate bit read after the code.
    /// </summary>
    static readonly (string Code, int Run, int Level)[] AcCodes = {
        ("11", 0, 1), ("011", 1, 1), ("0100", 0, 2), ("0101", 2, 1),
        ("00101", 0, 3), ("00111", 3, 1), ("00110", 4, 1), ("000110", 1, 2),
        ("000111", 5, 1), ("000101", 6, 1), ("000100", 7, 1), ("0000110", 0, 4),
        ("0000100", 2, 2), ("0000111", 8, 1), ("0000101", 9, 1),
        ("00100110", 0, 5), ("00100001", 0, 6), ("00100101", 1, 3),
        ("00100100", 3, 2), ("00100111", 10, 1), ("00100011", 11, 1),
        ("00100010", 12, 1), ("00100000", 13, 1), ("0000001010", 0, 7),
        ("0000001100", 1, 4), ("0000001011", 2, 3), ("0000001111", 4, 2),
        ("0000001001", 5, 2), ("0000001110", 14, 1), ("0000001101", 15, 1),
        ("0000001000", 16, 1), ("000000011101", 0, 8), ("000000011000", 0, 9),
        ("000000010011", 0, 10), ("000000010000", 0, 11), ("000000011011", 1, 5),
        ("000000010100", 2, 4), ("000000011100", 3, 3), ("000000010010", 4, 3),
        ("000000011110", 6, 2), ("000000010101", 7, 2), ("000000010001", 8, 2),
        ("000000011111", 17, 1), ("000000011010", 18, 1), ("000000011001", 19, 1),
        ("000000010111", 20, 1), ("000000010110", 21, 1),
        ("0000000011010", 0, 12), ("0000000011001", 0, 13), ("0000000011000", 0, 14),
        ("0000000010111", 0, 15), ("0000000010110", 1, 6), ("0000000010101", 1, 7),
        ("0000000010100", 2, 5), ("0000000010011", 3, 4), ("0000000010010", 5, 3),
        ("0000000010001", 9, 2), ("0000000010000", 10, 2), ("0000000011111", 22, 1),
        ("0000000011110", 23, 1), ("0000000011101", 24, 1), ("0000000011100", 25, 1),
        ("0000000011011", 26, 1),
        ("00000000011111", 0, 16), ("00000000011110", 0, 17), ("00000000011101", 0, 18),
        ("00000000011100", 0, 19), ("00000000011011", 0, 20), ("00000000011010", 0, 21),
        ("00000000011001", 0, 22), ("00000000011000", 0, 23), ("00000000010111", 0, 24),
        ("00000000010110", 0, 25), ("00000000010101", 0, 26), ("00000000010100", 0, 27),
        ("00000000010011", 0, 28), ("00000000010010", 0, 29), ("00000000010001", 0, 30),
        ("00000000010000", 0, 31), ("000000000011000", 0, 32), ("000000000010111", 0, 33),
        ("000000000010110", 0, 34), ("000000000010101", 0, 35), ("000000000010100", 0, 36),
        ("000000000010011", 0, 37), ("000000000010010", 0, 38), ("000000000010001", 0, 39),
        ("000000000010000", 0, 40), ("000000000011111", 1, 8), ("000000000011110", 1, 9),
        ("000000000011101", 1, 10), ("000000000011100", 1, 11), ("000000000011011", 1, 12),
        ("000000000011010", 1, 13), ("000000000011001", 1, 14), ("0000000000010011", 1, 15),
        ("0000000000010010", 1, 16), ("0000000000010001", 1, 17), ("0000000000010000", 1, 18),
        ("0000000000010100", 6, 3), ("0000000000011010", 11, 2), ("0000000000011001", 12, 2),
        ("0000000000011000", 13, 2), ("0000000000010111", 14, 2), ("0000000000010110", 15, 2),
        ("0000000000010101", 16, 2), ("0000000000011111", 27, 1), ("0000000000011110", 28, 1),
        ("0000000000011101", 29, 1), ("0000000000011100", 30, 1), ("0000000000011011", 31, 1),
    };

    /// <summary>
    /// BuildAc reads AcCodes, which is declared above this field and so is initialized first. An
    /// entry with Length 0 marks a 16-bit prefix that begins no known code.
    /// </summary>
    static readonly (sbyte Run, short Level, byte Length)[] AcTable = BuildAc();
    /// <summary>
    /// Prefix codes mapped to the bit count of the DC difference that follows; luma and chroma use
    /// different sets.
    /// </summary>
    static readonly (string Code, int Size)[] LumaDc = {
        ("100", 0), ("00", 1), ("01", 2), ("101", 3), ("110", 4), ("1110", 5),
        ("11110", 6), ("111110", 7), ("1111110", 8), ("11111110", 9),
        ("111111110", 10), ("111111111", 11) };
    static readonly (string Code, int Size)[] ChromaDc = {
        ("00", 0), ("01", 1), ("10", 2), ("110", 3), ("1110", 4), ("11110", 5),
        ("111110", 6), ("1111110", 7), ("11111110", 8), ("111111110", 9),
        ("1111111110", 10), ("1111111111", 11) };

    static (sbyte Run, short Level, byte Length)[] BuildAc()
    {
        var table = new (sbyte Run, short Level, byte Length)[65536];
        Add("10", 0, Eob);
        Add("000001", 0, Escape);
        foreach (var (code, run, level) in AcCodes)
            Add(code, run, level);
        return table;

        void Add(string code, int run, int level)
        {
            int length = code.Length, value = Convert.ToInt32(code, 2);
            // A code of length L fills every index whose top L bits equal it. "11" (value 3,
            // length 2) covers 2^14 entries from 49152 to 65535, and the end-of-block code "10"
            // covers 32768 to 49151.
            int bits = 1 << (16 - length), first = value << (16 - length);
            for (int index = first; index < first + bits; index++)
            {
                // A slot that is already filled means one code repeats or is a prefix of another,
                // so the build throws rather than leave decoding ambiguous.
                if (table[index].Length != 0)
                    throw new InvalidOperationException("Ambiguous MPEG-1 coefficient code " + code);
                table[index] = ((sbyte)run, (short)level, (byte)length);
            }
        }
    }

    /// <summary>
    /// Reads bits most-significant first and keeps only a bit position. Because it is a ref struct,
    /// it must be passed by ref for reads to advance the caller's position.
    /// </summary>
    ref struct Bits
    {
        readonly ReadOnlySpan<byte> _data;
        int _bit;

        public Bits(ReadOnlySpan<byte> data) { _data = data; _bit = 0; }

        int Byte(int index)
        {
            // The bitstream is read with the two bytes of every halfword swapped.
            index ^= 1;
            // Reads past the end return zero bytes, so decoding near the end sees zero bits
            // instead of failing; Overrun is how a caller can detect this.
            if (index >= _data.Length) return 0;
            return _data[index];
        }

        public int Peek(int count)
        {
            // Takes four bytes from the current byte onward as a big-endian 32-bit window, shifts
            // out the bits already used, and keeps the top count bits. Up to 7 bits may already be
            // used, so count can be at most 25. For example, at _bit 13 the index is 1 and the
            // shift is 5.
            int index = _bit >> 3, shift = _bit & 7;
            uint value = (uint)(Byte(index) << 24 | Byte(index + 1) << 16 | Byte(index + 2) << 8 | Byte(index + 3));
            return (int)((value << shift) >> (32 - count));
        }

        public void Skip(int count) => _bit += count;
        public int Read(int count) { int value = Peek(count); _bit += count; return value; }
        /// <summary>
        /// Sign-extends by moving the field to the top of an int and shifting it back: a 10-bit
        /// 0x3FF gives -1 and 0x200 gives -512.
        /// </summary>
        public int ReadSigned(int count) { int value = Read(count); return value << (32 - count) >> (32 - count); }
        /// <summary>
        /// Allows a 32-bit margin past the end of the data before reporting an overrun.
        /// </summary>
        public bool Overrun => _bit > _data.Length * 8 + 32;
    }

    static int DcSize(scoped ref Bits bits, (string Code, int Size)[] table)
    {
        // Ten bits cover the longest code in either table. The first entry whose code matches the
        // leading bits wins, and only that code's length is consumed.
        int value = bits.Peek(10);
        foreach (var item in table)
        {
            if (value >> (10 - item.Code.Length) == Convert.ToInt32(item.Code, 2))
            {
                bits.Skip(item.Code.Length);
                return item.Size;
            }
        }
        throw new InvalidDataException("Invalid MDEC DC size code.");
    }

    /// <returns>(width, height) read from the frame header</returns>
    public static (int Width, int Height) Header(ReadOnlySpan<byte> bitstream)
    {
        if (bitstream.Length < 8)
            throw new InvalidDataException("MDEC frame has no header.");
        // Returns the little-endian 16-bit values at byte offsets 4 and 6 without checking them.
        return (BinaryPrimitives.ReadUInt16LittleEndian(bitstream[4..]),
            BinaryPrimitives.ReadUInt16LittleEndian(bitstream[6..]));
    }

    static void DecodeBlock(scoped ref Bits bits, scoped Span<short> block, int n, int scale, int version, scoped Span<int> lastDc)
    {
        // The block is cleared first because only coded coefficients are written.
        block.Clear();
        if (version == 2)
        {
            // Version 2 stores the DC directly as a signed 10-bit value, doubled and offset by
            // 1024. A read of 0 gives 1024, which Idct turns into uniform 128 when there are no AC
            // terms.
            block[0] = (short)(2 * bits.ReadSigned(10) + 1024);
        }
        else
        {
            // Blocks 0 to 3 share the luma predictor lastDc[0], while blocks 4 and 5 use lastDc[1]
            // and lastDc[2], so lastDc needs at least three entries.
            int component = n <= 3 ? 0 : n - 3;
            int size = DcSize(ref bits, component == 0 ? LumaDc : ChromaDc);
            int difference = 0;
            if (size != 0)
            {
                difference = bits.Read(size);
                // A difference whose top bit is clear is negative: with size 3, bits 010 give 2 -
                // 7 = -5, while 110 stays 6.
                if ((difference & (1 << (size - 1))) == 0)
                    difference -= (1 << size) - 1;
            }
            // The predictor lives in the caller's span, so its value carries over to the next
            // block of the same component.
            lastDc[component] += difference;
            block[0] = (short)(lastDc[component] * 8);
        }

        // coefficient is the scan index of the last value written. The DC sits at index 0, and
        // each code advances the index by run + 1.
        int coefficient = 0;
        for (;;)
        {
            (sbyte run, short level, byte length) = AcTable[bits.Peek(16)];
            if (length is 0)
                throw new InvalidDataException("Invalid MDEC coefficient code.");
            bits.Skip(length);
            if (level == Eob)
                break;
            int value;
            if (level == Escape)
            {
                // An escape carries a 6-bit run and a 10-bit signed level directly, and both are
                // read before the range check.
                coefficient += bits.Read(6) + 1;
                value = bits.ReadSigned(10);
                if (coefficient > 63)
                    throw new InvalidDataException("MDEC coefficient run passes the block.");
                int position = ZigZag[coefficient];
                // The dequantized magnitude is forced odd; the sign is applied
                // separately.
                if (value < 0)
                {
                    value = -value;
                    // Example: level -3, scale 2 and Quant 16 give 96 >>> 3 = 12, which becomes 11
                    // and then -11.
                    value = value * scale * Quant[position] >>> 3;
                    value = (value - 1) | 1;
                    value = -value;
                }
                else
                {
                    value = value * scale * Quant[position] >>> 3;
                    value = (value - 1) | 1;
                }
                block[position] = (short)value;
            }
            else
            {
                coefficient += run + 1;
                if (coefficient > 63)
                    throw new InvalidDataException("MDEC coefficient run passes the block.");
                int position = ZigZag[coefficient];
                // Table codes are not forced odd. Level 1, scale 2 and Quant 16 give 4, and the
                // trailing sign bit may then negate it.
                value = level * scale * Quant[position] >> 3;
                if (bits.Read(1) != 0)
                    value = -value;
                block[position] = (short)value;
            }
        }
    }

    /// <summary>Converts one full-rate YCbCr frame (4:2:0) to RGB.</summary>
    public static void ToRgb(ReadOnlySpan<byte> y, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr, int width, int height, Span<byte> rgb)
    {
        int halfWidth = width / 2;
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                // Chroma planes are half size in both directions, so each chroma sample serves a
                // 2x2 pixel square. At width 16, row 5 and column 9 read chroma index 2*8+4 = 20.
                int cindex = (row >> 1) * halfWidth + (column >> 1);
                // Luma is put into 16.16 fixed point and chroma is centered on 128. Adding 32768
                // before the shift by 16 rounds to the nearest value.
                int luma = y[row * width + column] << 16;
                int blue = cb[cindex] - 128, red = cr[cindex] - 128;
                // Output is packed three bytes per pixel in red, green, blue order, so rgb needs
                // width*height*3 bytes.
                int pixel = (row * width + column) * 3;
                rgb[pixel] = Clip((luma + 91881 * red + 32768) >> 16);
                rgb[pixel + 1] = Clip((luma - 22554 * blue - 46802 * red + 32768) >> 16);
                rgb[pixel + 2] = Clip((luma + 116130 * blue + 32768) >> 16);
            }
    }

    static byte Clip(int value) => (byte)Math.Clamp(value, 0, 255);
}
