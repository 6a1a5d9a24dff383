/*
 * Turns a 64-coefficient block into an 8x8 patch of pixel bytes in two passes. Row rewrites each
 * row of the block in place, then Column reads each column of those intermediate values and writes
 * bytes down the destination using the given stride. Put overwrites the block.
 */
using System.Runtime.CompilerServices;

namespace Bramezo.Media;

/// <summary>
/// Integer 8x8 inverse DCT for the MDEC frame decoder: 2048-based fixed
/// point with separate row (11-bit) and column (20-bit) shifts; no floats.
/// </summary>
public static class Idct
{
    /// <summary>
    /// W4 is about 2^14, so the row pass (shift 11) multiplies by about 8 and the column pass
    /// (shift 20) divides by about 64, giving a net 1/8 on the DC term.
    /// </summary>
    const int W1 = 22725, W2 = 21407, W3 = 19266, W4 = 16383;
    const int W5 = 12873, W6 = 8867, W7 = 4520;
    const int RowShift = 11, ColShift = 20;

    /// <summary>
    /// Full 2-D 8x8 integer IDCT: rows then columns with rounding, clipped
    /// to byte range, separate row/col shifts.
    /// </summary>
    public static void Put(Span<short> block, Span<byte> destination, int stride)
    {
        // All rows must finish before any column, because Column reads the row results in place;
        // e.g. block[0] = 1024 with the rest zero fills row 0 with 8192, and every pixel then
        // comes out as 16383 * 8224 >> 20 = 128.
        for (var i = 0; i < 8; i++)
            Row(block.Slice(i * 8, 8));

        for (var i = 0; i < 8; i++)
            Column(block, i, destination, stride);
    }

    static void Row(Span<short> r)
    {
        // A row holding only its DC term takes a shortcut equal to the full path, e.g. r[0] = 100
        // gives (16383 * 100 + 1024) >> 11 = 800 = 100 * 8.
        if (r[1] == 0 && r[2] == 0 && r[3] == 0 && r[4] == 0 &&
            r[5] == 0 && r[6] == 0 && r[7] == 0)
        {
            var dc = (short)(r[0] * 8);
            for (var i = 0; i < 8; i++)
                r[i] = dc;
            return;
        }

        // The 1024 is half of 2^11, so the final shift rounds to nearest. The even terms (a) and
        // the odd terms (b) combine in the butterfly below.
        var a0 = W4 * r[0] + 1024; var a1 = a0; var a2 = a0; var a3 = a0;
        a0 += W2 * r[2]; a1 += W6 * r[2]; a2 -= W6 * r[2]; a3 -= W2 * r[2];

        var b0 = W1 * r[1] + W3 * r[3];
        var b1 = W3 * r[1] - W7 * r[3];
        var b2 = W5 * r[1] - W1 * r[3];
        var b3 = W7 * r[1] - W5 * r[3];

        if (r[4] != 0 || r[5] != 0 || r[6] != 0 || r[7] != 0)
        {
            a0 += W4 * r[4] + W6 * r[6]; a1 += -W4 * r[4] - W2 * r[6];
            a2 += -W4 * r[4] + W2 * r[6]; a3 += W4 * r[4] - W6 * r[6];
            b0 += W5 * r[5] + W7 * r[7];  b1 += -W1 * r[5] - W5 * r[7];
            b2 += W7 * r[5] + W3 * r[7];  b3 += W3 * r[5] - W1 * r[7];
        }

        // Outputs pair up: the sum goes to index j and the difference to index 7 - j, each
        // truncated to short.
        r[0] = (short)((a0 + b0) >> RowShift);
        r[7] = (short)((a0 - b0) >> RowShift);
        r[1] = (short)((a1 + b1) >> RowShift);
        r[6] = (short)((a1 - b1) >> RowShift);
        r[2] = (short)((a2 + b2) >> RowShift);
        r[5] = (short)((a2 - b2) >> RowShift);
        r[3] = (short)((a3 + b3) >> RowShift);
        r[4] = (short)((a3 - b3) >> RowShift);
    }

    static void Column(Span<short> block, int c, Span<byte> destination, int stride)
    {
        var i0 = block[c]; var i1 = block[8 + c]; var i2 = block[16 + c]; var i3 = block[24 + c];
        var i4 = block[32 + c]; var i5 = block[40 + c]; var i6 = block[48 + c]; var i7 = block[56 + c];
        // W4 * 32 is about 2^19, half the 20-bit shift, so the column outputs also round to
        // nearest.
        var a0 = W4 * (i0 + 32); var a1 = a0; var a2 = a0; var a3 = a0;

        a0 += W2 * i2; a1 += W6 * i2; a2 += -W6 * i2; a3 += -W2 * i2;
        var b0 = W1 * i1 + W3 * i3; var b1 = W3 * i1 - W7 * i3;
        var b2 = W5 * i1 - W1 * i3; var b3 = W7 * i1 - W5 * i3;

        a0 += W4 * i4; a1 += -W4 * i4; a2 += -W4 * i4; a3 += W4 * i4;
        b0 += W5 * i5; b1 += -W1 * i5; b2 += W7 * i5; b3 += W3 * i5;

        a0 += W6 * i6; a1 += -W2 * i6; a2 += W2 * i6; a3 += -W6 * i6;
        b0 += W7 * i7; b1 += -W5 * i7; b2 += W3 * i7; b3 += -W1 * i7;

        // Column c writes one pixel column, so destination needs at least 7 * stride + 8 bytes.
        destination[c] = PsxMath.ClipByte((a0 + b0) >> ColShift);
        destination[stride + c] = PsxMath.ClipByte((a1 + b1) >> ColShift);
        destination[2 * stride + c] = PsxMath.ClipByte((a2 + b2) >> ColShift);
        destination[3 * stride + c] = PsxMath.ClipByte((a3 + b3) >> ColShift);
        destination[4 * stride + c] = PsxMath.ClipByte((a3 - b3) >> ColShift);
        destination[5 * stride + c] = PsxMath.ClipByte((a2 - b2) >> ColShift);
        destination[6 * stride + c] = PsxMath.ClipByte((a1 - b1) >> ColShift);
        destination[7 * stride + c] = PsxMath.ClipByte((a0 - b0) >> ColShift);
    }
}
