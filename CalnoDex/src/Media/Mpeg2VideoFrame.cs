namespace CalnoDex.Media;

/// <summary>Owned storage for one decoded YUV 4:2:0 frame.</summary>
public sealed class Mpeg2VideoFrame
{
    /// <summary>Initializes mid-grey picture planes for the given geometry.</summary>
    public Mpeg2VideoFrame(int width, int height) {
        // Chroma planes hold one sample per 2×2 luma block, so each is a quarter of the luma size.
        Width = width;
        Height = height;
        Luma = new byte[width * height];
        ChromaBlue = new byte[(width / 2) * (height / 2)];
        ChromaRed = new byte[(width / 2) * (height / 2)];
        // All three planes at 0x80 decode in WriteRgb to RGB 130,130,130, a mid grey.
        for (var i = 0; i < Luma.Length; i++) Luma[i] = 0x80;
        for (var i = 0; i < ChromaBlue.Length; i++) ChromaBlue[i] = 0x80;
        for (var i = 0; i < ChromaRed.Length; i++) ChromaRed[i] = 0x80;
    }

    /// <summary>Visible picture width in pixels.</summary>
    public int Width { get; }
    /// <summary>Visible picture height in pixels.</summary>
    public int Height { get; }
    /// <summary>Full-resolution luminance plane, <c>Width</c> bytes per row.</summary>
    public byte[] Luma { get; }
    /// <summary>Half-resolution blue-difference chroma plane, <c>Width / 2 × Height / 2</c>.</summary>
    public byte[] ChromaBlue { get; }
    /// <summary>Half-resolution red-difference chroma plane, <c>Width / 2 × Height / 2</c>.</summary>
    public byte[] ChromaRed { get; }

    /// <remarks>BT.601 matrix: luma 16, chroma 128 are nominal black and no colour.</remarks>
    public void WriteRgb(byte[] destination)
    {
        // destination needs at least Width × Height × 3 bytes, written R, G, B per pixel, row by
        // row.
        var width = Width;
        var height = Height;
        var chromaWidth = width / 2;

        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var y1 = Luma[y * width + x] - 16;
            var u = ChromaBlue[(y / 2) * chromaWidth + x / 2] - 128;
            var v = ChromaRed[(y / 2) * chromaWidth + x / 2] - 128;
            var target = (y * width + x) * 3;
            // Coefficients are scaled by 256 and the +128 rounds before the shift. Luma 235 with
            // chroma 128 gives (298 × 219 + 128) >> 8 = 255. Out-of-range luma or strong chroma
            // overshoots, hence the clamp.
            destination[target + 0] = (byte)Math.Clamp(( 298 * y1 + 409 * v + 128) >> 8, 0, 255);
            destination[target + 1] = (byte)Math.Clamp(( 298 * y1 - 100 * u - 208 * v + 128) >> 8, 0, 255);
            destination[target + 2] = (byte)Math.Clamp(( 298 * y1 + 516 * u + 128) >> 8, 0, 255);
        }
    }
}
