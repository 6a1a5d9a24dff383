/*
 * Declares the host services install code relies on: running external media tools by executable
 * name, a PS2 graphics layout for uploading, unpacking and reading palettes from texture memory,
 * creating a PS2 IOP audio sandbox, converting JPEG bytes to PNG at an expected size, and saving
 * raster images as PNG.
 */
using CalnoDex.Audio; using CalnoDex.Imaging;
namespace CalnoDex.Install;
public interface IMediaTools { string Executable(string name); string Run(string executable,params string[] arguments); }

public interface IInstallHost
{
    IPs2GraphicsLayout Graphics { get; }
    IPs2IopAudioSandbox CreateAudioSandbox();
    bool ConvertJpegToPng(byte[] jpegBytes, int expectedWidth, int expectedHeight, string pngPath);
    void SavePng(RasterImage image, string pngPath);
}

public interface IPs2GraphicsLayout
{
    int FormatCt32 { get; } int FormatT8 { get; } int FormatT4 { get; }
    /// <summary>
    /// Converts CT32 data into T4 layout using the separate buffer widths for each format.
    /// </summary>
    byte[] UnpackCt32AsT4(int ct32BufferWidth,int transferWidth,int transferHeight,int t4BufferWidth,int width,int height,byte[] ct32Bytes);
    byte[] Upload(int format,int bufferWidth,int width,int height,byte[] pixels,byte[] memory,int offset);
    byte[] Unpack(int format,int bufferWidth,int width,int height,byte[] memory);
    byte[] Palette(int paletteBlock,byte[] memory);
}
