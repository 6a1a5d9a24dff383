/*
 * Decodes a compressed frame into three 8-bit planes and converts them to RGB. Decode skips the
 * 8-byte header and walks the macroblocks row by row. For each macroblock it decodes six blocks
 * through DecodeBlock: four luma quadrants, then one block for each chroma plane. DecodeBlock
 * reads DC and run/level codes from the Bits reader and the prebuilt AcTable. Each block is then
 * written with Idct.Put, or with PutClipped at frame edges. The blocks of one macroblock share a
 * three-entry DC predictor, and ToRgb runs separately over the finished planes.
 */
using System.Buffers.Binary;

namespace Bramezo.Media;

/// <summary>
/// MDEC frame decoder: variable-length coded bitstream → 8-bit YCbCr planes,
/// one macroblock at a time, plus the conversion to RGB.
///
/// Coefficient codes are MPEG-1's; DC codes of version 3 frames come from
/// separate luma and chroma tables, version 2 frames store them flat.
/// </summary>
public static class Mdec
{
    const int Eob = -1, Escape = -2;
    /// <summary>
    /// Maps each decoded coefficient's scan position i to its raster index in the 8x8 block; e.g.
    /// scan 3 lands at index 8, which is row 1, column 0.
    /// </summary>
    static readonly byte[] ZigZag =
    {
         0, 1, 8,16, 9, 2, 3,10,17,24,32,25,18,11, 4, 5,12,19,26,33,40,48,41,
        34,27,20,13, 6, 7,14,21,28,35,42,49,56,57,50,43,36,29,22,15,23,30,37,
        44,51,58,59,52,45,38,31,39,46,53,60,61,54,47,55,62,63,
    };
    /// <summary>
    /// Quantization weights indexed by raster position, multiplied with the frame scale in
    /// DecodeBlock.
    /// </summary>
    static readonly byte[] Quant =
    {
         8,16,19,22,26,27,29,34,16,16,22,24,27,29,34,37,19,22,26,27,29,34,34,
        38,22,22,26,27,29,34,37,40,22,26,27,29,32,35,40,48,26,27,29,32,35,40,
        48,58,26,27,29,34,38,46,56,69,27,29,35,38,46,56,69,83,
    };
    /// <summary>MPEG-1 coefficient codes: bits → (run, level).</summary>
    static readonly (string Code, int Run, int Level)[] AcCodes =
    {
        ("11",0,1),("011",1,1),("0100",0,2),("0101",2,1),("00101",0,3),("00111",3,1),
        ("00110",4,1),("000110",1,2),("000111",5,1),("000101",6,1),("000100",7,1),("0000110",0,4),
        ("0000100",2,2),("0000111",8,1),("0000101",9,1),("00100110",0,5),("00100001",0,6),
        ("00100101",1,3),("00100100",3,2),("00100111",10,1),("00100011",11,1),("00100010",12,1),
        ("00100000",13,1),("0000001010",0,7),("0000001100",1,4),("0000001011",2,3),("0000001111",4,2),
        ("0000001001",5,2),("0000001110",14,1),("0000001101",15,1),("0000001000",16,1),
        ("000000011101",0,8),("000000011000",0,9),("000000010011",0,10),("000000010000",0,11),
        ("000000011011",1,5),("000000010100",2,4),("000000011100",3,3),("000000010010",4,3),
        ("000000011110",6,2),("000000010101",7,2),("000000010001",8,2),("000000011111",17,1),
        ("000000011010",18,1),("000000011001",19,1),("000000010111",20,1),("000000010110",21,1),
        ("0000000011010",0,12),("0000000011001",0,13),("0000000011000",0,14),("0000000010111",0,15),
        ("0000000010110",1,6),("0000000010101",1,7),("0000000010100",2,5),("0000000010011",3,4),
        ("0000000010010",5,3),("0000000010001",9,2),("0000000010000",10,2),("0000000011111",22,1),
        ("0000000011110",23,1),("0000000011101",24,1),("0000000011100",25,1),("0000000011011",26,1),
        ("00000000011111",0,16),("00000000011110",0,17),("00000000011101",0,18),("00000000011100",0,19),
        ("00000000011011",0,20),("00000000011010",0,21),("00000000011001",0,22),("00000000011000",0,23),
        ("00000000010111",0,24),("00000000010110",0,25),("00000000010101",0,26),("00000000010100",0,27),
        ("00000000010011",0,28),("00000000010010",0,29),("00000000010001",0,30),("00000000010000",0,31),
        ("000000000011000",0,32),("000000000010111",0,33),("000000000010110",0,34),("000000000010101",0,35),
        ("000000000010100",0,36),("000000000010011",0,37),("000000000010010",0,38),("000000000010001",0,39),
        ("000000000010000",0,40),("000000000011111",1,8),("000000000011110",1,9),("000000000011101",1,10),
        ("000000000011100",1,11),("000000000011011",1,12),("000000000011010",1,13),
        ("000000000011001",1,14),("0000000000010011",1,15),("0000000000010010",1,16),
        ("0000000000010001",1,17),("0000000000010000",1,18),("0000000000010100",6,3),
        ("0000000000011010",11,2),("0000000000011001",12,2),("0000000000011000",13,2),
        ("0000000000010111",14,2),("0000000000010110",15,2),("0000000000010101",16,2),
        ("0000000000011111",27,1),("0000000000011110",28,1),("0000000000011101",29,1),
        ("0000000000011100",30,1),("0000000000011011",31,1),
    };
    /// <summary>
    /// Each DC size code gives the number of bits that follow it and hold the DC difference.
    /// </summary>
    static readonly (string Code, int Count)[] LumaDc =
    {
        ("100",0),("00",1),("01",2),("101",3),("110",4),("1110",5),("11110",6),
        ("111110",7),("1111110",8),("11111110",9),("111111110",10),("111111111",11),
    };
    static readonly (string Code, int Count)[] ChromaDc =
    {
        ("00",0),("01",1),("10",2),("110",3),("1110",4),("11110",5),("111110",6),
        ("1111110",7),("11111110",8),("111111110",9),("1111111110",10),("1111111111",11),
    };

    /// <summary>
    /// Code table is 2^16 entries of (run, level, length), built from the
    /// string codes — shorter codes replicate to fill the 16-bit window.
    /// </summary>
    static readonly (sbyte Run, short Level, byte Length)[] AcTable = BuildAc();

    /// <summary>
    /// A code of L bits owns every 16-bit window that starts with it. For example, "11" fills the
    /// 2^14 entries from 49152 to 65535, so AcTable[Peek(16)] finds any code in one lookup. If a
    /// slot is already filled, two codes overlap and type initialization throws. Slots left at
    /// length 0 are bit patterns that no code begins.
    /// </summary>
    static (sbyte, short, byte)[] BuildAc()
    {
        var table = new (sbyte, short, byte)[1 << 16];
        void add(string code, int run, int level)
        {
            var bits = code.Length;
            var value = Convert.ToInt32(code, 2);
            var span = 1 << (16 - bits);
            var start = value << (16 - bits);
            for (var i = start; i < start + span; i++)
            {
                if (table[i].Item3 != 0)
                    throw new InvalidOperationException("Ambiguous MPEG-1 coefficient code " + code);
                table[i] = ((sbyte)run, (short)level, (byte)bits);
            }
        }
        // End of block and escape live in the same table, marked by the sentinel levels Eob and
        // Escape. No code carries its sign; DecodeBlock reads the sign bit after the code.
        add("10", 0, Eob);
        add("000001", 0, Escape);
        foreach (var (code, run, level) in AcCodes)
            add(code, run, level);
        return table;
    }

    /// <summary>Width/height from the frame header, without decoding.</summary>
    public static (int Width, int Height) Header(ReadOnlySpan<byte> bitstream)
    {
        if (bitstream.Length < 8) throw new InvalidDataException("MDEC frame has no header.");
        return (BinaryPrimitives.ReadUInt16LittleEndian(bitstream[4..]), BinaryPrimitives.ReadUInt16LittleEndian(bitstream[6..]));
    }

    /// <summary>
    /// Decode a w x h frame (macroblock-aligned) into 8-bit YCbCr planes.
    /// </summary>
    public static void Decode(ReadOnlySpan<byte> bitstream, int width, int height, Span<byte> plane0, Span<byte> plane1, Span<byte> plane2)
    {
        // Coded data starts after the 8-byte header; with a shorter input the reader is empty and
        // every read returns zero.
        var bits = new Bits(bitstream.Length >= 8 ? bitstream[8..] : ReadOnlySpan<byte>.Empty);
        // Rounded up, e.g. width 200 gives 13 macroblocks covering 208 pixels; PutClipped drops
        // the extra columns.
        var blockW = (width + 15) / 16;   // block grid in 16x16px macroblocks
        var blockH = (height + 15) / 16;
        Span<short> block = stackalloc short[64];
        Span<int> lastDc = stackalloc int[3];
        // The frame's quantization scale is the halfword at byte 4 of its header.
        int scale = bitstream.Length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(bitstream[4..]) : 0;

        for (var by = 0; by < blockH; by++)
            for (var bx = 0; bx < blockW; bx++)
            {
                // DC prediction restarts at zero for each macroblock; the four luma blocks chain
                // through lastDc[0], and each chroma block has its own entry.
                lastDc.Clear();
                for (var plane_ = 0; plane_ < 6; plane_++)
                {
                    // Blocks 0-3 are luma (n = 0), block 4 goes to plane1 and block 5 to plane2.
                    // Bit 0 moves a luma block 8 pixels right and bit 1 moves it 8 rows down, e.g.
                    // block 3 starts at (bx * 16 + 8, by * 16 + 8).
                    var n = plane_ < 4 ? 0 : plane_ - 3;
                    DecodeBlock(ref bits, block, plane_, scale, bitstream[0], lastDc);
                    var p = n switch { 0 => plane0, 1 => plane1, _ => plane2 };
                    // Chroma planes are half width and half height, so one 8x8 chroma block covers
                    // the whole macroblock.
                    var pw = n == 0 ? width : width / 2;
                    var off = n == 0
                        ? (by * 16 + (plane_ & 2) * 4) * pw + bx * 16 + (plane_ & 1) * 8
                        : (by * 8) * pw + bx * 8;
                    var x0 = n == 0 ? bx * 16 + (plane_ & 1) * 8 : bx * 8;
                    var y0 = n == 0 ? by * 16 + (plane_ & 2) * 4 : by * 8;
                    var ph = n == 0 ? height : height / 2;
                    if (x0 + 8 <= pw && y0 + 8 <= ph) Idct.Put(block, p[off..], pw);
                    else PutClipped(block, p, x0, y0, pw, ph);
                    // Stops once the reader is more than 32 bits past the data; blocks not yet
                    // decoded keep whatever the planes already held.
                    if (bits.Overrun) return;
                }
            }
    }

    static void DecodeBlock(scoped ref Bits bits, scoped Span<short> block, int n, int scale, int version, scoped Span<int> lastDc)
    {
        // Clearing the block leaves every coefficient absent from the stream at zero; version is
        // the frame's first byte.
        block.Clear();
        if (version == 2)
        {
            // Version 2 frames: the DC coefficient is a flat 10-bit signed
            // value, scaled by 2 plus the 1024 bias.
            block[0] = (short)(bits.ReadSigned(10) * 2 + 1024);
        }
        else
        {
            // n is the block's position 0-5 in the macroblock, so c selects the luma predictor or
            // one of the two chroma predictors.
            var c = n <= 3 ? 0 : n - 3;
            var table = c == 0 ? LumaDc : ChromaDc;
            var size = DcSize(ref bits, table);
            var diff = 0;
            if (size != 0)
            {
                diff = bits.Read(size);
                // A clear top bit means a negative difference: size 3 with bits 010 gives 2 - 7 =
                // -5, while 110 gives +6.
                if ((diff & (1 << (size - 1))) == 0)
                    diff -= (1 << size) - 1;
            }
            lastDc[c] += diff;
            // The running sum times 8 becomes the DC coefficient; e.g. a sum of 128 gives 1024,
            // which the IDCT turns into a flat block of 128.
            block[0] = (short)(lastDc[c] * 8);
        }

        // i counts scan positions from the DC at 0, and each coefficient advances it by its run
        // plus one; e.g. run 2 from 0 lands on scan 3.
        var i = 0;
        while (true)
        {
            // The longest code is 16 bits, so one peek and one lookup find both the code and its
            // length.
            var (run, level, length) = AcTable[bits.Peek(16)];
            if (length == 0) throw new InvalidDataException("Invalid MDEC coefficient code.");
            bits.Skip(length);
            if (level == Eob) break;
            int value;
            if (level == Escape)
            {
                // An escape carries a raw 6-bit run and a 10-bit signed level.
                i += bits.Read(6) + 1;
                value = bits.ReadSigned(10);
                if (i > 63) throw new InvalidDataException("MDEC coefficient run passes the block.");
                var k = ZigZag[i];
                if (value < 0)
                {
                    value = -value;
                    // The escaped level is dequantized on its magnitude, and (value - 1) | 1
                    // forces the result odd before the sign is restored; e.g. 4 becomes 3, while 5
                    // stays 5.
                    value = (value * scale * Quant[k]) >>> 3;
                    value = (value - 1) | 1;
                    value = -value;
                }
                else
                {
                    value = (value * scale * Quant[k]) >>> 3;
                    value = (value - 1) | 1;
                }
                block[k] = (short)value;
            }
            else
            {
                i += run + 1;
                if (i > 63) throw new InvalidDataException("MDEC coefficient run passes the block.");
                var k = ZigZag[i];
                // Example: level 1, scale 2, raster 8 with weight 16 gives 1 * 2 * 16 >> 3 = 4.
                // The bit after the code then sets the sign.
                value = level * scale * Quant[k] >> 3;
                if (bits.Read(1) != 0)
                    value = -value;
                block[k] = (short)value;
            }
        }
    }

    /// <summary>
    /// Runs the IDCT into a private 8x8 buffer and copies only the pixels inside the plane. With
    /// width 200, a luma block at x0 192 copies all eight columns, while one at x0 200 copies none.
    /// </summary>
    static void PutClipped(Span<short> block, Span<byte> plane, int x0, int y0, int pw, int ph)
    {
        Span<byte> tmp = stackalloc byte[64];
        Idct.Put(block, tmp, 8);
        for (var y = 0; y < 8 && y0 + y < ph; y++)
            for (var x = 0; x < 8 && x0 + x < pw; x++)
                plane[(y0 + y) * pw + x0 + x] = tmp[y * 8 + x];
    }

    /// <summary>
    /// Compares each code with the top bits of a 10-bit peek, which covers the longest DC code.
    /// Only the matched code's bits are consumed; if nothing matches, the method throws.
    /// </summary>
    static int DcSize(ref Bits bits, (string Code, int Count)[] table)
    {
        var peek = bits.Peek(10);
        foreach (var (code, count) in table)
            if (peek >> (10 - code.Length) == Convert.ToInt32(code, 2))
            {
                bits.Skip(code.Length);
                return count;
            }
        throw new InvalidDataException("Invalid MDEC DC size code.");
    }

    /// <summary>MDEC YCbCr frames → interleaved RGB24.</summary>
    public static void ToRgb(ReadOnlySpan<byte> y, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr, int width, int height, Span<byte> rgb)
    {
        // Chroma is half resolution in both directions, so each 2x2 group of pixels shares one
        // chroma sample; e.g. pixel (5, 3) uses chroma index 1 * cw + 2.
        var cw = width / 2;
        for (var py = 0; py < height; py++)
            for (var px = 0; px < width; px++)
            {
                var ci = (py >> 1) * cw + (px >> 1);
                // The math is 16.16 fixed point: 91881, 22554, 46802 and 116130 are 1.402, 0.344,
                // 0.714 and 1.772 times 65536. Adding 0x8000 rounds before the shift, so y 128
                // with cb and cr at 128 gives 128 in all three channels.
                var yy = y[py * width + px] << 16;
                var cbv = cb[ci] - 128;
                var crv = cr[ci] - 128;
                // Output is interleaved at three bytes per pixel, so rgb needs width * height * 3
                // bytes.
                var i = (py * width + px) * 3;
                rgb[i] = PsxMath.ClipByte((yy + 91881 * crv + 0x8000) >> 16);
                rgb[i + 1] = PsxMath.ClipByte((yy - 22554 * cbv - 46802 * crv + 0x8000) >> 16);
                rgb[i + 2] = PsxMath.ClipByte((yy + 116130 * cbv + 0x8000) >> 16);
            }
    }

    /// <summary>
    /// MSB-first bit reader over byte-swapped 16-bit words.
    /// </summary>
    ref struct Bits
    {
        readonly ReadOnlySpan<byte> _data;
        /// <summary>
        /// _bit is the absolute bit position from the start of the data.
        /// </summary>
        int _bit;

        public Bits(ReadOnlySpan<byte> data) { _data = data; _bit = 0; }

        int Byte(int index)
        {
            // Index 0 reads stored byte 1 and index 1 reads byte 0, so each halfword is consumed
            // high byte first; indexes past the end read 0.
            index ^= 1;   // 16-bit word byte-swap, see doc comment
            return index < _data.Length ? _data[index] : 0;
        }

        public int Peek(int count)
        {
            var bytePos = _bit >> 3;
            var shift = _bit & 7;
            // Builds a 32-bit window from the current byte and shifts out the at most 7 bits
            // already used, which leaves at least 25 valid bits. It then keeps the top count bits.
            var word = (Byte(bytePos) << 24) | (Byte(bytePos + 1) << 16)
                     | (Byte(bytePos + 2) << 8) | Byte(bytePos + 3);
            return (word << shift) >>> (32 - count);
        }

        /// <summary>
        /// Skip does no bounds check; reads past the end yield zero bits, and Overrun reports how
        /// far they went.
        /// </summary>
        public void Skip(int count) => _bit += count;

        public int Read(int count)
        {
            var value = Peek(count);
            _bit += count;
            return value;
        }

        /// <summary>
        /// Shifting the field to the top and arithmetically back sign-extends it: the 10-bit value
        /// 0x3FF gives -1, and 0x200 gives -512.
        /// </summary>
        public int ReadSigned(int count) => Read(count) << (32 - count) >> (32 - count);

        /// <summary>Ran off the end of the bitstream — corrupt frame.</summary>
        public bool Overrun => _bit > _data.Length * 8 + 32;
    }
}
