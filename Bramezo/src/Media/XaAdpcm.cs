using System.Runtime.CompilerServices;

namespace Bramezo.Media;

// An XA ADPCM decoder. Every sector is 18 sound groups of 128 bytes: 16 bytes of unit headers, then 28 words of
// 4 bytes, the 8 units interleaved nibble by nibble.
public sealed class XaAdpcm {
    /// <summary>
    /// Coefficients are in 64ths, indexed by the filter number 0 to 4.
    /// </summary>
    static readonly int[] F0 = [0, 60, 115, 98, 122];
    static readonly int[] F1 = [0, 0, -52, -55, -60];
    /// <summary>
    /// The prediction history carries across groups and sectors until Reset; mono uses only the
    /// left pair.
    /// </summary>
    int _l1, _l2, _r1, _r2;

    public void Reset() => _l1 = _l2 = _r1 = _r2 = 0;

    // One sector's 2304 bytes of XA data, appended to `output` as interleaved stereo PCM.
    public void DecodeSector(System.ReadOnlySpan<byte> data, bool stereo, System.Collections.Generic.List<short> output) {
        // Each group yields 8 units of 28 samples, 224 in all.
        System.Span<short> left = stackalloc short[224];
        System.Span<short> right = stackalloc short[224];
        for (int group = 0; group < 18; group++) {
            var source = data.Slice(group * 128, 128);
            if (stereo) {
                // Even units are the left channel, odd units the right.
                for (int u = 0; u < 4; u++) { Unit(source, u * 2, high: false, ref _l1, ref _l2, left.Slice(u * 28, 28));
                                              Unit(source, u * 2 + 1, high: true, ref _r1, ref _r2, right.Slice(u * 28, 28)); }
                // A stereo group gives 112 frames per side, so a sector adds 2016 frames; mono
                // adds 4032.
                for (int i = 0; i < 112; i++) { output.Add(left[i]); output.Add(right[i]); }
            }
            else {
                // All eight units are one channel in order.
                for (int u = 0; u < 8; u++)
                    Unit(source, u, (u & 1) != 0, ref _l1, ref _l2, left.Slice(u * 28, 28));
                // Mono is doubled into both channels.
                for (int i = 0; i < 224; i++) { output.Add(left[i]); output.Add(left[i]); }
            }
        }
    }
    static void Unit(System.ReadOnlySpan<byte> group, int unit, bool high, ref int s1, ref int s2, System.Span<short> output) {
        byte header = group[4 + unit];
        // Header nibbles 13 to 15 would give a negative shift, clamped to 0 below.
        int shift = 12 - (header & 15), filter = header >> 4;
        if (filter > 4) filter = 0;                   // filters above 4 decode unfiltered
        if (shift < 0) shift = 0;
        int f0 = F0[filter], f1 = F1[filter];
        // Units share bytes in pairs: the even unit takes the low nibble, the odd one the high.
        int byteInGroup = unit >> 1;
        for (int i = 0; i < 28; i++) {
            int word = group[16 + byteInGroup + i * 4];
            // Both branches sign-extend the nibble, so 0xF becomes -1.
            int raw = high ? ((sbyte)(word & 0xF0) >> 4) : ((sbyte)(word << 4) >> 4);
            // Adding 0x20 rounds the 64ths instead of truncating.
            int sample = (raw << shift) + ((s1 * f0 + s2 * f1 + 0x20) >> 6);
            s2 = s1;
            // The clamped sample becomes the history, not the raw sum.
            s1 = System.Math.Clamp(sample, short.MinValue, short.MaxValue);
            output[i] = (short)s1;
        }
    }
}
