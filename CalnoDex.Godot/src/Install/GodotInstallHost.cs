/*
 * Exposes the Godot-side pieces the installer needs: JPEG-to-PNG conversion, RGBA PNG saving, an
 * audio sandbox, and PS2 graphics-memory layout operations. The layout work is forwarded by name
 * to static methods of the native NativePs2GraphicsLayout class through ClassDB, so that class
 * must be registered before this type is first touched. A single shared instance serves as both
 * the install host and its own graphics layout.
 */
using System;
using Godot;
using CalnoDex.Audio;

namespace CalnoDex.Install;

/// <summary>Godot implementation of the platform-neutral installer.</summary>
public sealed class GodotInstallHost : IInstallHost, IPs2GraphicsLayout
{
    public static readonly GodotInstallHost Instance = new();
    /// <summary>
    /// These format codes are read once, when the type is first used, so they always match the
    /// native class's constants and are never hard-coded here.
    /// </summary>
    private static readonly int Ct32 = (int)ClassDB.ClassGetIntegerConstant("NativePs2GraphicsLayout", "FORMAT_CT32");
    private static readonly int T8 = (int)ClassDB.ClassGetIntegerConstant("NativePs2GraphicsLayout", "FORMAT_T8");
    private static readonly int T4 = (int)ClassDB.ClassGetIntegerConstant("NativePs2GraphicsLayout", "FORMAT_T4");
    public IPs2GraphicsLayout Graphics => this;
    public IPs2IopAudioSandbox CreateAudioSandbox() => new GodotPs2IopAudioSandbox();
    public int FormatCt32 => Ct32;
    public int FormatT8 => T8;
    public int FormatT4 => T4;
    /// <summary>
    /// Returns false without writing any file when decoding fails or either dimension differs from
    /// the expected size.
    /// </summary>
    public bool ConvertJpegToPng(byte[] jpegBytes, int expectedWidth, int expectedHeight, string pngPath)
    {
        using var image = new Image();
        if (image.LoadJpgFromBuffer(jpegBytes) != Error.Ok || image.GetWidth() != expectedWidth || image.GetHeight() != expectedHeight)
        {
            return false;
        }
        image.SavePng(pngPath);
        return true;
    }

    public void SavePng(CalnoDex.Imaging.RasterImage image, string pngPath)
    {
        // Pixels must be tightly packed RGBA8, that is Width times Height times 4 bytes.
        using var engineImage = Godot.Image.CreateFromData(image.Width, image.Height, false, Godot.Image.Format.Rgba8, image.Pixels);
        engineImage.SavePng(pngPath);
    }

    /// <summary>
    /// Reinterprets CT32 texels as T4 texels. The bytes are first written into graphics memory with
    /// the CT32 layout and then read back with the T4 layout and its own buffer width, so each
    /// texel lands where PS2 swizzling would put it.
    /// </summary>
    public byte[] UnpackCt32AsT4(int ct32BufferWidth, int transferWidth, int transferHeight, int t4BufferWidth, int width, int height, byte[] ct32Bytes)
    {
        byte[] completeFormat = ClassDB.ClassCallStatic(
            "NativePs2GraphicsLayout",
            "pack",
            Ct32,
            ct32BufferWidth,
            transferWidth,
            transferHeight,
            ct32Bytes).AsByteArray();
        // An empty result from the native pack step ends the conversion with an empty array.
        if (completeFormat.Length == 0) { return Array.Empty<byte>(); }
        return ClassDB.ClassCallStatic(
            "NativePs2GraphicsLayout",
            "unpack",
            T4,
            t4BufferWidth,
            width,
            height,
            completeFormat).AsByteArray();
    }

    public byte[] Upload(int format, int bufferWidth, int width, int height, byte[] pixels, byte[] memory, int offset) =>
        ClassDB.ClassCallStatic("NativePs2GraphicsLayout", "upload", format, bufferWidth, width, height, pixels, memory, offset).AsByteArray();
    public byte[] Unpack(int format, int bufferWidth, int width, int height, byte[] memory) =>
        ClassDB.ClassCallStatic("NativePs2GraphicsLayout", "unpack", format, bufferWidth, width, height, memory).AsByteArray();
    public byte[] Palette(int paletteBlock, byte[] memory) =>
        ClassDB.ClassCallStatic("NativePs2GraphicsLayout", "palette", paletteBlock, memory).AsByteArray();
}
