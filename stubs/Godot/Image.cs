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

    public Image() { }
    public void BlitRect(Image @src, Rect2I @srcRect, Vector2I @dst) { }
    public void ClearMipmaps() { }
    public void Convert(Image.Format @format) { }
    public static Image CreateEmpty(int @width, int @height, bool @useMipmaps, Image.Format @format) => default!;
    public static Image CreateFromData(int @width, int @height, bool @useMipmaps, Image.Format @format, byte[] @data) => default!;
    public static Image CreateFromData(int @width, int @height, bool @useMipmaps, Image.Format @format, System.ReadOnlySpan<byte> @data) => default!;
    public Error Decompress() => default!;
    public void Fill(Color @color) { }
    public Error GenerateMipmaps(bool @renormalize = false) => default!;
    public byte[] GetData() => default!;
    public Image.Format GetFormat() => default!;
    public int GetHeight() => default!;
    public int GetWidth() => default!;
    public bool IsCompressed() => default!;
    public bool IsEmpty() => default!;
    public Error LoadJpgFromBuffer(byte[] @buffer) => default!;
    public Error LoadJpgFromBuffer(System.ReadOnlySpan<byte> @buffer) => default!;
    public Error LoadPngFromBuffer(byte[] @buffer) => default!;
    public Error LoadPngFromBuffer(System.ReadOnlySpan<byte> @buffer) => default!;
    public Error SavePng(string @path) => default!;
    public byte[] SavePngToBuffer() => default!;
    public void SetData(int @width, int @height, bool @useMipmaps, Image.Format @format, byte[] @data) { }
    public void SetData(int @width, int @height, bool @useMipmaps, Image.Format @format, System.ReadOnlySpan<byte> @data) { }
}
