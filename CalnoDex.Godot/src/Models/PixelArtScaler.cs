using System;
using Godot;
using CalnoDex.Imaging;

namespace CalnoDex.Models;

/// <summary>
/// Picture helpers for pixel art: PNG decoding to a <see cref="RasterImage"/>, and the Scale2x
/// (EPX) pixel-art scaler, which doubles a picture while keeping its edges sharp and its diagonals
/// smooth instead of blocky.
/// </summary>
public static class PixelArtScaler
{
    /// <summary>The PNG's pixels as RGBA, or null when the bytes are not a PNG Godot can read.</summary>
    public static RasterImage? DecodePng(byte[] pngBytes)
    {
        if (pngBytes == null || pngBytes.Length == 0) return null;
        using Image image = new();
        if (image.LoadPngFromBuffer(pngBytes) != Error.Ok || image.IsEmpty()) return null;
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return new RasterImage(image.GetWidth(), image.GetHeight(), RasterFormat.Rgba8, image.GetData());
    }

    /// <summary>
    /// Doubles an RGBA picture with Scale2x. Each pixel P becomes four; a corner takes the colour
    /// of its two neighbours (above and left for the top-left one, and so on) when those two agree
    /// and the pixel's other two neighbours differ from them, else it keeps P. Edges repeat the
    /// border pixels.
    /// </summary>
    public static byte[] Scale2x(byte[] rgba, int width, int height)
    {
        if (rgba.Length < width * height * 4) throw new ArgumentException("The picture is smaller than its size.", nameof(rgba));
        int outWidth = width * 2;
        byte[] result = new byte[outWidth * height * 2 * 4];
        uint At(int x, int y) => BitConverter.ToUInt32(rgba, (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * 4);
        void Put(int x, int y, uint value) => BitConverter.TryWriteBytes(result.AsSpan((y * outWidth + x) * 4, 4), value);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                uint p = At(x, y), a = At(x, y - 1), b = At(x + 1, y), c = At(x - 1, y), d = At(x, y + 1);
                Put(x * 2, y * 2, c == a && c != d && a != b ? a : p);
                Put(x * 2 + 1, y * 2, a == b && a != c && b != d ? b : p);
                Put(x * 2, y * 2 + 1, d == c && d != b && c != a ? c : p);
                Put(x * 2 + 1, y * 2 + 1, b == d && b != a && d != c ? d : p);
            }
        return result;
    }

    /// <summary>
    /// The texture scaled up four times (Scale2x twice), with mipmaps for smooth drawing. A texture
    /// whose pixels cannot be read is returned unchanged.
    /// </summary>
    public static Texture2D Scale4x(Texture2D texture)
    {
        using Image image = texture?.GetImage();
        if (image == null || image.IsEmpty()) return texture;
        if (image.IsCompressed() && image.Decompress() != Error.Ok) return texture;
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        int width = image.GetWidth(), height = image.GetHeight();
        byte[] twice = Scale2x(image.GetData(), width, height);
        byte[] four = Scale2x(twice, width * 2, height * 2);
        using Image scaled = Image.CreateFromData(width * 4, height * 4, false, Image.Format.Rgba8, four);
        scaled.GenerateMipmaps();
        return ImageTexture.CreateFromImage(scaled);
    }
}
