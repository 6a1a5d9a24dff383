// The engine's stand-in (see stubs/README.md): an uncompressed picture in memory (8-bit, half and float formats), with PNG and JPEG reading and PNG writing.
using StbImageSharp;
using StbImageWriteSharp;

namespace Godot;

public partial class Image : Resource
{
    public enum Format : long
    {
        L8 = 0,
        Rgb8 = 4,
        Rgba8 = 5,
        Rgbf = 10,
        Rgbaf = 11,
        Rgbh = 14,
        Rgbah = 15,
    }

    private int _width;
    private int _height;
    private Format _format = Format.L8;
    private byte[] _data = [];

    public Image() { }

    public static Image CreateEmpty(int @width, int @height, bool @useMipmaps, Image.Format @format)
    {
        var image = new Image();
        // useMipmaps is ignored here, where Godot would also allocate the mipmap chain; a width or
        // height of zero or below gives an empty picture without an error, where Godot reports
        // one.
        if (@width > 0 && @height > 0) image.Set(@width, @height, @format, new byte[PixelBytes(@format) * @width * @height]);
        return image;
    }

    public static Image CreateFromData(int @width, int @height, bool @useMipmaps, Image.Format @format, byte[] @data)
    {
        var image = new Image();
        image.SetData(@width, @height, @useMipmaps, @format, @data);
        return image;
    }

    /// <summary>Replaces the picture; data holds at least width × height pixels of the format (any mipmaps after them are ignored).</summary>
    public void SetData(int @width, int @height, bool @useMipmaps, Image.Format @format, byte[] @data)
    {
        int size = PixelBytes(@format) * @width * @height;
        // Godot rejects data whose length differs from the expected size; here a longer array is
        // accepted, and only its first width × height pixels are kept.
        if (@width <= 0 || @height <= 0 || @data == null || @data.Length < size)
        {
            GD.PushError($"Image data of {@data?.Length ?? 0} bytes does not fit {@width}x{@height} {@format}.");
            return;
        }
        Set(@width, @height, @format, @data.AsSpan(0, size).ToArray());
    }

    private void Set(int width, int height, Format format, byte[] data)
    {
        _width = width;
        _height = height;
        _format = format;
        _data = data;
    }

    public byte[] GetData() => (byte[])_data.Clone();
    public Image.Format GetFormat() => _format;
    public int GetHeight() => _height;
    public int GetWidth() => _width;
    public bool IsEmpty() => _width == 0 || _height == 0;

    // Pictures here are never compressed and mipmaps are not kept: these only report success.
    public bool IsCompressed() => false;
    public Error Decompress() => Error.Ok;
    public Error GenerateMipmaps(bool @renormalize = false) => Error.Ok;
    public void ClearMipmaps() { }

    public void Fill(Color @color)
    {
        int size = PixelBytes(_format);
        Span<byte> pixel = stackalloc byte[size];
        Encode(_format, pixel, [@color.R, @color.G, @color.B, @color.A]);
        for (int at = 0; at < _data.Length; at += size) pixel.CopyTo(_data.AsSpan(at, size));
    }

    /// <summary>Copies srcRect of src (which must have this picture's format) to dst, clipped to both pictures.</summary>
    public void BlitRect(Image @src, Rect2I @srcRect, Vector2I @dst)
    {
        if (@src == null || @src._format != _format)
        {
            GD.PushError("BlitRect needs a source picture of the same format.");
            return;
        }
        int sx = @srcRect.Position.X, sy = @srcRect.Position.Y, w = @srcRect.Size.X, h = @srcRect.Size.Y;
        int dx = @dst.X, dy = @dst.Y;
        if (sx < 0) { dx -= sx; w += sx; sx = 0; }
        if (sy < 0) { dy -= sy; h += sy; sy = 0; }
        if (dx < 0) { sx -= dx; w += dx; dx = 0; }
        if (dy < 0) { sy -= dy; h += dy; dy = 0; }
        w = Math.Min(w, Math.Min(@src._width - sx, _width - dx));
        h = Math.Min(h, Math.Min(@src._height - sy, _height - dy));
        if (w <= 0 || h <= 0) return;
        int size = PixelBytes(_format);
        for (int row = 0; row < h; row++)
            @src._data.AsSpan(((sy + row) * @src._width + sx) * size, w * size)
                .CopyTo(_data.AsSpan(((dy + row) * _width + dx) * size));
    }

    /// <summary>Changes the pixel format; grey spreads to red, green and blue, and 8-bit channels read as 0..1.</summary>
    public void Convert(Image.Format @format)
    {
        if (@format == _format) return;
        int from = PixelBytes(_format), to = PixelBytes(@format), pixels = _width * _height;
        var data = new byte[pixels * to];
        Span<float> rgba = stackalloc float[4];
        for (int i = 0; i < pixels; i++)
        {
            Decode(_format, _data.AsSpan(i * from, from), rgba);
            Encode(@format, data.AsSpan(i * to, to), rgba);
        }
        _format = @format;
        _data = data;
    }

    public Error LoadPngFromBuffer(byte[] @buffer) =>
        @buffer is [0x89, (byte)'P', (byte)'N', (byte)'G', ..] ? Decode(@buffer) : Error.FileCorrupt;

    public Error LoadJpgFromBuffer(byte[] @buffer) =>
        @buffer is [0xFF, 0xD8, ..] ? Decode(@buffer) : Error.FileCorrupt;

    /// <summary>Reads a PNG or JPEG file's bytes: grey pictures become L8, colour ones Rgb8 or Rgba8.</summary>
    private Error Decode(byte[] buffer)
    {
        ImageResult result;
        try { result = ImageResult.FromMemory(buffer, StbImageSharp.ColorComponents.Default); }
        catch (Exception) { return Error.FileCorrupt; }
        if (result?.Data == null) return Error.FileCorrupt;
        switch (result.Comp)
        {
            case StbImageSharp.ColorComponents.Grey:
                Set(result.Width, result.Height, Format.L8, result.Data);
                break;
            case StbImageSharp.ColorComponents.RedGreenBlue:
                Set(result.Width, result.Height, Format.Rgb8, result.Data);
                break;
            case StbImageSharp.ColorComponents.RedGreenBlueAlpha:
                Set(result.Width, result.Height, Format.Rgba8, result.Data);
                break;
            // Godot keeps a grey picture with alpha as LA8, which this format list lacks, so here
            // it becomes Rgba8.
            default:
                // Grey with alpha: spread the grey over red, green and blue.
                var data = new byte[result.Width * result.Height * 4];
                for (int i = 0; i < result.Width * result.Height; i++)
                {
                    byte grey = result.Data[i * 2];
                    data[i * 4] = data[i * 4 + 1] = data[i * 4 + 2] = grey;
                    data[i * 4 + 3] = result.Data[i * 2 + 1];
                }
                Set(result.Width, result.Height, Format.Rgba8, data);
                break;
        }
        return Error.Ok;
    }

    /// <summary>Writes the picture as a PNG file (a res://, user:// or plain path).</summary>
    public Error SavePng(string @path)
    {
        if (IsEmpty()) return Error.InvalidData;
        try
        {
            using FileStream file = File.Create(ProjectSettings.GlobalizePath(@path));
            WritePng(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
        return Error.Ok;
    }

    public byte[] SavePngToBuffer()
    {
        if (IsEmpty()) return [];
        using var buffer = new MemoryStream();
        WritePng(buffer);
        return buffer.ToArray();
    }

    private void WritePng(Stream stream)
    {
        Image image = this;
        StbImageWriteSharp.ColorComponents components;
        switch (_format)
        {
            case Format.L8: components = StbImageWriteSharp.ColorComponents.Grey; break;
            case Format.Rgb8: components = StbImageWriteSharp.ColorComponents.RedGreenBlue; break;
            case Format.Rgba8: components = StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha; break;
            default:
                image = (Image)Duplicate();
                image.Convert(Format.Rgba8);
                components = StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
                break;
        }
        new ImageWriter().WritePng(image._data, _width, _height, components, stream);
    }

    /// <summary>A separate copy of the picture.</summary>
    public override Resource Duplicate(bool @subresources = false)
    {
        var copy = (Image)base.Duplicate(@subresources);
        copy._data = (byte[])_data.Clone();
        return copy;
    }

    // ----- pixel formats -----

    private static int Channels(Format format) => format switch
    {
        Format.L8 => 1,
        Format.Rgb8 or Format.Rgbf or Format.Rgbh => 3,
        _ => 4,
    };

    private static int ChannelBytes(Format format) => format switch
    {
        Format.Rgbf or Format.Rgbaf => 4,
        Format.Rgbh or Format.Rgbah => 2,
        _ => 1,
    };

    private static int PixelBytes(Format format) => Channels(format) * ChannelBytes(format);

    /// <summary>One pixel as red, green, blue and alpha.</summary>
    private static void Decode(Format format, ReadOnlySpan<byte> pixel, Span<float> rgba)
    {
        int channels = Channels(format), size = ChannelBytes(format);
        for (int c = 0; c < channels; c++)
        {
            ReadOnlySpan<byte> bytes = pixel.Slice(c * size, size);
            rgba[c] = size switch
            {
                4 => BitConverter.ToSingle(bytes),
                2 => (float)BitConverter.ToHalf(bytes),
                _ => bytes[0] / 255f,
            };
        }
        if (channels == 1) rgba[1] = rgba[2] = rgba[0];
        if (channels < 4) rgba[3] = 1f;
    }

    /// <summary>Red, green, blue and alpha as one pixel; grey is their colours' average.</summary>
    private static void Encode(Format format, Span<byte> pixel, ReadOnlySpan<float> rgba)
    {
        int channels = Channels(format), size = ChannelBytes(format);
        for (int c = 0; c < channels; c++)
        {
            float value = channels == 1 ? (rgba[0] + rgba[1] + rgba[2]) / 3f : rgba[c];
            Span<byte> bytes = pixel.Slice(c * size, size);
            switch (size)
            {
                case 4: BitConverter.TryWriteBytes(bytes, value); break;
                case 2: BitConverter.TryWriteBytes(bytes, (Half)value); break;
                default: bytes[0] = (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f); break;
            }
        }
    }
}
