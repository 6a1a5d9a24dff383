/*
 * Turns an 8x8 block of dequantized coefficients into pixel bytes with a separable integer inverse
 * transform. Put first transforms each row in place inside the block, then transforms every column
 * of that result and writes clamped bytes straight into the destination, so the block is
 * overwritten and cannot be used as input again. Row results are scaled down by 2^11 and column
 * results by 2^20, each with a rounding term added before the shift.
 */
namespace CalnoDex.PS1;

/// <summary>
/// Integer 8x8 inverse DCT that writes clamped bytes.
/// </summary>
public static class Idct
{
    const int W1 = 22725, W2 = 21407, W3 = 19266, W4 = 16383, W5 = 12873, W6 = 8867, W7 = 4520;
    const int RowShift = 11, ColShift = 20;

    /// <summary>
    /// The block must hold 64 row-major values, and the destination must fit 8 rows of 8 bytes
    /// spaced stride apart, which is at least 7*stride+8 bytes. With only block[0]=1024 set, every
    /// output pixel comes out as 128.
    /// </summary>
    public static void Put(Span<short> block, Span<byte> destination, int stride)
    {
        for (int row = 0; row < 8; row++)
            Row(block.Slice(row * 8, 8));
        for (int column = 0; column < 8; column++)
            Column(block, column, destination, stride);
    }

    static void Row(scoped Span<short> r)
    {
        // When every AC term of the row is zero the result is a constant, so the DC is spread at
        // eight times its value: r[0]=5 makes all eight entries 40.
        if (r[1] == 0 && r[2] == 0 && r[3] == 0 && r[4] == 0 && r[5] == 0 && r[6] == 0 && r[7] == 0)
        {
            short value = (short)(r[0] * 8);
            for (int index = 0; index < 8; index++)
                r[index] = value;
            return;
        }

        // Even inputs feed the a terms and odd inputs feed the b terms. Each output pair is a
        // mirrored sum and difference, a+b at index k and a-b at index 7-k. The 1024 added here
        // rounds the later shift by 11.
        int a0 = W4 * r[0] + (1 << (RowShift - 1));
        int a1 = a0, a2 = a0, a3 = a0;
        a0 += W2 * r[2];
        a1 += W6 * r[2];
        a2 -= W6 * r[2];
        a3 -= W2 * r[2];

        int b0 = W1 * r[1] + W3 * r[3];
        int b1 = W3 * r[1] - W7 * r[3];
        int b2 = W5 * r[1] - W1 * r[3];
        int b3 = W7 * r[1] - W5 * r[3];

        if (r[4] != 0 || r[5] != 0 || r[6] != 0 || r[7] != 0)
        {
            a0 += W4 * r[4] + W6 * r[6];
            a1 += -W4 * r[4] - W2 * r[6];
            a2 += -W4 * r[4] + W2 * r[6];
            a3 += W4 * r[4] - W6 * r[6];
            b0 += W5 * r[5] + W7 * r[7];
            b1 += -W1 * r[5] - W5 * r[7];
            b2 += W7 * r[5] + W3 * r[7];
            b3 += W3 * r[5] - W1 * r[7];
        }

        r[0] = (short)((a0 + b0) >> RowShift);
        r[7] = (short)((a0 - b0) >> RowShift);
        r[1] = (short)((a1 + b1) >> RowShift);
        r[6] = (short)((a1 - b1) >> RowShift);
        r[2] = (short)((a2 + b2) >> RowShift);
        r[5] = (short)((a2 - b2) >> RowShift);
        r[3] = (short)((a3 + b3) >> RowShift);
        r[4] = (short)((a3 - b3) >> RowShift);
    }

    static void Column(scoped Span<short> block, int c, scoped Span<byte> destination, int stride)
    {
        int i0 = block[c], i1 = block[8 + c], i2 = block[16 + c], i3 = block[24 + c];
        int i4 = block[32 + c], i5 = block[40 + c], i6 = block[48 + c], i7 = block[56 + c];

        // Adding 32 to the DC before scaling adds 16383*32 = 524256, just under half of 2^20,
        // which serves as the rounding term for the ColShift shift.
        int a0 = W4 * (i0 + 32);
        int a1 = a0, a2 = a0, a3 = a0;
        a0 += W2 * i2;
        a1 += W6 * i2;
        a2 -= W6 * i2;
        a3 -= W2 * i2;

        int b0 = W1 * i1 + W3 * i3;
        int b1 = W3 * i1 - W7 * i3;
        int b2 = W5 * i1 - W1 * i3;
        int b3 = W7 * i1 - W5 * i3;

        a0 += W4 * i4 + W6 * i6;
        a1 += -W4 * i4 - W2 * i6;
        a2 += -W4 * i4 + W2 * i6;
        a3 += W4 * i4 - W6 * i6;
        b0 += W5 * i5 + W7 * i7;
        b1 += -W1 * i5 - W5 * i7;
        b2 += W7 * i5 + W3 * i7;
        b3 += W3 * i5 - W1 * i7;

        destination[c] = Clip((a0 + b0) >> ColShift);
        destination[stride + c] = Clip((a1 + b1) >> ColShift);
        destination[2 * stride + c] = Clip((a2 + b2) >> ColShift);
        destination[3 * stride + c] = Clip((a3 + b3) >> ColShift);
        destination[4 * stride + c] = Clip((a3 - b3) >> ColShift);
        destination[5 * stride + c] = Clip((a2 - b2) >> ColShift);
        destination[6 * stride + c] = Clip((a1 - b1) >> ColShift);
        destination[7 * stride + c] = Clip((a0 - b0) >> ColShift);
    }

    static byte Clip(int value) => (byte)Math.Clamp(value, 0, 255);
}
