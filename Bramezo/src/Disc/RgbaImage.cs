/*
 * Stores an RGBA picture as a flat byte array, with pixel (x, y) at offset (y * Width + x) * 4. It
 * supports clipped pasting and opaque painting, edge padding, cropping, mirroring and exact
 * comparison. Each transform returns a new image and leaves this one unchanged.
 */
namespace Bramezo.Disc;

// A picture of RGBA bytes, four per pixel, rows top to bottom.
public sealed class RgbaImage
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    public RgbaImage(int width, int height)
    {
        // Zero sizes are allowed and give an empty Pixels array.
        if (width < 0 || height < 0)
            throw new ArgumentOutOfRangeException(nameof(width), $"Picture size {width}x{height} is negative.");
        Width = width;
        Height = height;
        Pixels = new byte[width * height * 4];
    }

    // Copies the source in, clipped to this picture.
    public void Paste(RgbaImage source, int x, int y)
    {
        for (int row = 0; row < source.Height; row++)
        {
            int targetY = y + row;
            if (targetY < 0 || targetY >= Height)
                continue;
            // Columns are clipped on both sides. For example, an 8-wide source at x -3 in a
            // 10-wide picture copies source columns 3 to 7 onto target columns 0 to 4.
            int from = Math.Max(0, -x);
            int to = Math.Min(source.Width, Width - x);
            // A source placed wholly left or right of this picture gives from >= to, so nothing is
            // copied for that row.
            if (from < to)
                Array.Copy(source.Pixels, (row * source.Width + from) * 4, Pixels, (targetY * Width + x + from) * 4, (to - from) * 4);
        }
    }

    // A copy grown by the margin on every side, the border pixels repeated.
    public RgbaImage EdgePadded(int margin)
    {
        var padded = new RgbaImage(Width + margin * 2, Height + margin * 2);
        for (int row = 0; row < padded.Height; row++)
        {
            // Clamping the source coordinates repeats the edge pixels; with margin 2, padded rows
            // and columns 0 and 1 both read source row or column 0.
            int sourceY = Math.Clamp(row - margin, 0, Height - 1);
            for (int column = 0; column < padded.Width; column++)
            {
                int sourceX = Math.Clamp(column - margin, 0, Width - 1);
                Array.Copy(Pixels, (sourceY * Width + sourceX) * 4, padded.Pixels, (row * padded.Width + column) * 4, 4);
            }
        }
        return padded;
    }

    public RgbaImage Crop(int x, int y, int width, int height)
    {
        // Negative sizes pass this check, but the RgbaImage constructor then throws for them.
        if (x < 0 || y < 0 || x + width > Width || y + height > Height)
            throw new ArgumentOutOfRangeException(nameof(x), $"Crop ({x},{y},{width},{height}) leaves the {Width}x{Height} picture.");
        var cropped = new RgbaImage(width, height);
        for (int row = 0; row < height; row++)
            Array.Copy(Pixels, ((y + row) * Width + x) * 4, cropped.Pixels, row * width * 4, width * 4);
        return cropped;
    }

    public bool SameAs(RgbaImage other) =>
        other.Width == Width && other.Height == Height && Pixels.AsSpan().SequenceEqual(other.Pixels);

    public RgbaImage FlippedX()
    {
        var flipped = new RgbaImage(Width, Height);
        for (int row = 0; row < Height; row++)
            for (int column = 0; column < Width; column++)
                Array.Copy(Pixels, (row * Width + column) * 4, flipped.Pixels, (row * Width + Width - 1 - column) * 4, 4);
        return flipped;
    }

    public RgbaImage FlippedY()
    {
        var flipped = new RgbaImage(Width, Height);
        for (int row = 0; row < Height; row++)
            Array.Copy(Pixels, row * Width * 4, flipped.Pixels, (Height - 1 - row) * Width * 4, Width * 4);
        return flipped;
    }

    // Copies the source's pixels with non-zero alpha, clipped to this picture.
    public void PaintOpaque(RgbaImage source, int x, int y)
    {
        for (int row = 0; row < source.Height; row++)
        {
            int targetY = y + row;
            if (targetY < 0 || targetY >= Height)
                continue;
            for (int column = 0; column < source.Width; column++)
            {
                int targetX = x + column;
                int from = (row * source.Width + column) * 4;
                // Only alpha 0 is skipped. Any other alpha, including 128 from semi-transparent
                // texels, overwrites the target pixel fully with no blending.
                if (targetX >= 0 && targetX < Width && source.Pixels[from + 3] != 0)
                    Array.Copy(source.Pixels, from, Pixels, (targetY * Width + targetX) * 4, 4);
            }
        }
    }
}
