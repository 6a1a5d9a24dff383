/*
 * Stores a raster as one flat, row-major byte array, with either four bytes per pixel in red,
 * green, blue, alpha order or one luminance byte per pixel. The constructor checks the dimensions
 * and the buffer length. Pixel and SetPixel convert between Rgba32 and the stored bytes. CopyFrom
 * moves a clipped rectangle row by row between images of the same format, and Region uses it to
 * cut out a new image.
 */
namespace CalnoDex.Imaging;

public readonly record struct Rgba32(byte Red, byte Green, byte Blue, byte Alpha = 255);

// 32-bit pictures and 8-bit luminance images share one addressable
// byte buffer.
public sealed class RasterImage
{
    public int Width { get; }
    public int Height { get; }
    public RasterFormat Format { get; }
    public byte[] Pixels { get; }
    public int BytesPerPixel => Format == RasterFormat.Rgba8 ? 4 : 1;

    public RasterImage(int width, int height,
        RasterFormat format = RasterFormat.Rgba8, byte[]? pixels = null)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width),
                "Raster dimensions must be positive.");
        if (format is not (RasterFormat.Rgba8 or RasterFormat.Luminance8))
            throw new ArgumentOutOfRangeException(nameof(format));

        // Because of checked, an oversized product throws OverflowException instead of wrapping;
        // for example, a 3x2 Rgba8 image needs 24 bytes.
        var needed = checked(width * height * (format == RasterFormat.Rgba8 ? 4 : 1));
        if (pixels is not null && pixels.Length != needed)
            throw new ArgumentException("Pixel data does not match raster dimensions.",
                nameof(pixels));

        Width = width;
        Height = height;
        Format = format;
        Pixels = pixels ?? new byte[needed];
    }

    public Rgba32 Pixel(int x, int y)
    {
        // Casting to uint turns negative coordinates into huge values, so one comparison rejects
        // both below-zero and past-the-edge positions.
        if ((uint)x >= Width || (uint)y >= Height)
            throw new ArgumentOutOfRangeException(nameof(x));

        var offset = (y * Width + x) * BytesPerPixel;
        // A luminance byte is read back as grey with opaque alpha.
        return Format == RasterFormat.Rgba8
            ? new(Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3])
            : new(Pixels[offset], Pixels[offset], Pixels[offset], 255);
    }

    public void SetPixel(int x, int y, Rgba32 value)
    {
        if ((uint)x >= Width || (uint)y >= Height)
            throw new ArgumentOutOfRangeException(nameof(x));

        var offset = (y * Width + x) * BytesPerPixel;
        // Luminance keeps the brightest channel and drops alpha, so (10, 200, 50) is stored as
        // 200.
        if (Format == RasterFormat.Luminance8)
            Pixels[offset] = Math.Max(value.Red, Math.Max(value.Green, value.Blue));
        else
        {
            Pixels[offset] = value.Red;
            Pixels[offset + 1] = value.Green;
            Pixels[offset + 2] = value.Blue;
            Pixels[offset + 3] = value.Alpha;
        }
    }

    public void CopyFrom(RasterImage source, int sourceX, int sourceY,
        int width, int height, int destinationX = 0, int destinationY = 0)
    {
        if (Format != source.Format)
            throw new ArgumentException("Raster formats differ.", nameof(source));

        // Clip both sides: sprites may hang off the arena and the source may
        // be a sub-rectangle of a larger picture.
        var left = Math.Max(0, Math.Max(-sourceX, -destinationX));
        var top = Math.Max(0, Math.Max(-sourceY, -destinationY));
        // The right and bottom values are exclusive ends within the requested rectangle; for
        // example, width 10, source.Width 8 and sourceX 2 clip right to 6.
        var right = Math.Min(width, Math.Min(source.Width - sourceX, Width - destinationX));
        var bottom = Math.Min(height, Math.Min(source.Height - sourceY, Height - destinationY));
        if (right <= left || bottom <= top)
            return;

        // Each clipped row is one contiguous run in a row-major buffer, so one Array.Copy per row
        // is enough.
        var rowBytes = (right - left) * BytesPerPixel;
        // Copying downward within the same image walks the rows bottom-up,
        // so every source row is read before it is overwritten.
        var firstRow = top;
        var pastLast = bottom;
        var direction = 1;
        // Array.Copy already handles overlap within a single row, so only the vertical order needs
        // choosing.
        if (ReferenceEquals(source, this) && destinationY > sourceY)
            (firstRow, pastLast, direction) = (bottom - 1, top - 1, -1);

        // Using != as the loop test works for both the upward and the downward direction.
        for (var row = firstRow; row != pastLast; row += direction)
            Array.Copy(source.Pixels,
                ((sourceY + row) * source.Width + sourceX + left) * BytesPerPixel,
                Pixels,
                ((destinationY + row) * Width + destinationX + left) * BytesPerPixel,
                rowBytes);
    }

    // Copies a rectangle into a new image of the same format.
    public RasterImage Region(int x, int y, int width, int height)
    {
        // The new image starts zeroed, so any part of the rectangle outside this image stays zero.
        var piece = new RasterImage(width, height, Format);
        piece.CopyFrom(this, x, y, width, height);
        return piece;
    }
}
