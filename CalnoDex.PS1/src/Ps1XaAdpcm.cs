using System;
using System.Collections.Generic;

namespace CalnoDex.PS1;
/// <summary>PlayStation XA-ADPCM decoder. Each 128-byte sound group holds eight unit headers from offset 4 and
/// the four-bit samples from offset 16. A unit's header gives {shift = 12 - (h &amp; 0xF), filter = h &gt;&gt; 4}; each
/// sample is (nibble &lt;&lt; shift) plus (s1*f0 + s2*f1 + 32) &gt;&gt; 6, clamped to 16 bits, and becomes the new s1.</summary>
public sealed class Ps1XaAdpcm
{
    // Predictor filter coefficients, in 64ths.
    private static readonly int[] F0 = { 0, 60, 115, 98, 122 };
    private static readonly int[] F1 = { 0, 0, -52, -55, -60 };

    /// <summary>
    /// These histories carry over between DecodeSector calls; call Reset before an unrelated
    /// stream.
    /// </summary>
    private int _l1, _l2, _r1, _r2;  // one history per channel

    /// <summary>Restart the decoder with cleared history.</summary>
    public void Reset() => _l1 = _l2 = _r1 = _r2 = 0;

    /// <summary>Decode the 18 sound groups of one XA-ADPCM sector and append the samples: mono sectors repeat each
    /// sample on both sides, stereo ones interleave left and right.</summary>
    public void DecodeSector(ReadOnlySpan<byte> data, bool stereo, List<short> output)
    {
        // Sized for eight units of 28 samples; a stereo group fills only the first 112 of each
        // side.
        Span<short> left = stackalloc short[28 * 8], right = stackalloc short[28 * 8];
        for (int group = 0; group < 18; group++)
        {
            var g = data.Slice(group * 128, 128);
            if (stereo)
            {
                for (int u = 0; u < 4; u++)
                {
                    Unit(g, u * 2, false, ref _l1, ref _l2, left.Slice(u * 28, 28));
                    Unit(g, u * 2 + 1, true, ref _r1, ref _r2, right.Slice(u * 28, 28));
                }
                for (int i = 0; i < 28 * 4; i++) { output.Add(left[i]); output.Add(right[i]); }
            }
            else
            {
                // Mono chains all eight units through the left history, in order, so each unit
                // predicts from the one before it.
                for (int u = 0; u < 8; u++) Unit(g, u, (u & 1) != 0, ref _l1, ref _l2, left.Slice(u * 28, 28));
                for (int i = 0; i < 28 * 8; i++) { output.Add(left[i]); output.Add(left[i]); }
            }
        }
    }

    // Unit `unit` of a sound group: 28 nibble samples, one byte every four from offset 16.
    private static void Unit(ReadOnlySpan<byte> group, int unit, bool high, ref int s1, ref int s2, Span<short> output)
    {
        byte header = group[4 + unit];
        int shift = 12 - (header & 0xF);
        int filter = (header >> 4) & 0x7F;
        // Filters 5-15 have no coefficients and header nibbles 13-15 would give a negative shift;
        // both fall back to zero.
        if (filter > 4) filter = 0;
        if (shift < 0) shift = 0;
        int col0 = F0[filter], col1 = F1[filter];
        // Units 2k and 2k+1 share byte column k: the even unit takes the low nibbles, the odd one
        // the high.
        int part = unit >> 1;
        for (int i = 0; i < 28; i++)
        {
            int w = group[16 + part + i * 4];
            // Both forms sign-extend the nibble to -8..7, so 0xF becomes -1.
            int nibble = high ? (sbyte)(w & 0xF0) >> 4 : ((sbyte)(w << 4)) >> 4;
            // With filter 1 and s1 = 1000: (60000 + 32) >> 6 = 938; nibble 2 at shift 12 adds
            // 8192, giving 9130.
            int sample = (nibble << shift) + ((s1 * col0 + s2 * col1 + 32) >> 6);
            // s2 must take s1 before it is overwritten; only clamped values enter the history.
            s2 = s1;
            s1 = Math.Clamp(sample, short.MinValue, short.MaxValue);
            output[i] = (short)s1;
        }
    }
}
