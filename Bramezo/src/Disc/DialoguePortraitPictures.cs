/*
 * Loads dialogue portraits from directory 4, starting at file 68, and decodes each 8-bit-palette
 * TIM into a 64x64 RGBA picture.
 */
namespace Bramezo.Disc;

public static class DialoguePortraitPictures
{
    public const int Size = 64;
    public static byte[] File(BramezoDisc disc, int file) => disc.DirectoryFile(4, 68 + file);
    public static RgbaImage Picture(byte[] file)
    {
        PsxTim tim = PsxTim.Read(file);
        if (tim.PixelMode != 1 || tim.Clut is not { } colours || colours.Width * colours.Height < 256)
            throw new InvalidDataException($"Portrait TIM: pixel mode {tim.PixelMode} with {tim.Clut?.Width * tim.Clut?.Height ?? 0} CLUT colours, retail uploads an 8bpp picture with 256 (80070340).");
        // In 8bpp mode each 16-bit VRAM word holds two pixels, so the stored width is doubled to
        // get the pixel width.
        int width = tim.Pixels.Width * 2, height = tim.Pixels.Height;
        if (width != Size || height != Size)
            throw new InvalidDataException($"Portrait TIM is {width}x{height}, retail draws {Size}x{Size} (8007f4d0).");
        RgbaImage picture = new(width, height);
        ReadOnlySpan<byte> pixels = tim.Pixels.Words.Span, clut = colours.Words.Span;
        for (int i = 0; i < width * height; i++)
            PsxVram.Color(System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(clut[(pixels[i] * 2)..]), picture.Pixels.AsSpan(i * 4, 4));
        return picture;
    }
}
