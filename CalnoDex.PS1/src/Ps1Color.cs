using CalnoDex.Imaging;

namespace CalnoDex.PS1;

public static class Ps1Color {
    /// <summary>
    /// Repeats the top bits in the low bits so 31 maps to 255 and 16 to 132.
    /// </summary>
    public static byte Expand5To8(int channel5) {
        int v = channel5 & 0x1F;
        return (byte)((v << 3) | (v >> 2));
    }
    /// <param name="word">0 is the transparent pixel; a nonzero alphaless word is opaque black.</param>
    public static Rgba32 ToRgba32(ushort word, byte alpha = 255) =>
        word == 0 ? default : new(Expand5To8(word & 0x1F), Expand5To8((word >> 5) & 0x1F), Expand5To8((word >> 10) & 0x1F), alpha);
    /// <summary>
    /// Keeps only each channel's top 5 bits; pure black without stp encodes as 0, which ToRgba32
    /// treats as transparent.
    /// </summary>
    public static ushort FromRgb8(byte red, byte green, byte blue, bool stp = false) =>
        (ushort)((red >> 3) | ((green >> 3) << 5) | ((blue >> 3) << 10) | (stp ? 0x8000 : 0));
}
