using System;
using System.Collections.Generic;

namespace Bramezo.Field;

/// <summary>The live state of the field's picture layer: texture strips, screen sprites, palette uploads and the saved
/// particle region.</summary>
public sealed class FieldPictures
{
    /// <summary>The display rectangles at 800ada2c: X, Y, then width and height.</summary>
    public readonly short[] DrawAreas = { 0, 0, 320, 224, 0, 256, 320, 224 };

    /// <summary>
    /// Frame steps these in list order; each strip's Width must be nonzero or Step throws.
    /// </summary>
    public readonly List<TextureStrip> Strips = new();

    /// <summary>
    /// While PaletteUpload is set, Frame loads Scaled into this rectangle once, then drops Scaled
    /// unless Capture is still held.
    /// </summary>
    public short PaletteX, PaletteY, PaletteWidth, PaletteHeight;
    public ushort[]? Capture, Scaled;
    public bool PaletteUpload, ScriptRerun, WideColumns;

    /// <summary>800ada7c.</summary>
    public int DisplayWidth => Displays[2];

    /// <summary>The 33 free sprites: sprite 0 is 16x16 from tile row 0x70, the rest are 8x8 from row 0x60, every one
    /// from U 0xe0 with CLUT word 0x3dd0, at X 0xa0, Y 0x70 and RGB 0x80.</summary>
    public ScreenSprite[]? ScreenSprites;
    public const int ScreenSpriteCount = 33;
    public const int ScreenSpritePageX = 960, ScreenSpritePageY = 256;
    public const ushort ScreenSpriteClut = 0x3DD0;
    public bool ScreenSpritesFreed;
    /// <summary>The installed 2D overlay, or null while no overlay module is in the dispatch.</summary>
    public FieldObserverHud? Observer;
    /// <summary>800dc65c: the overlay's frame counter.</summary>
    public int ObserverCounter;

    public sealed class ScreenSprite
    {
        public short X, Y;
        public byte Red, Green, Blue, U, V;
        public ushort Clut; public short Width, Height;
    }

    /// <summary>
    /// Replaces any earlier sprite array and clears ScreenSpritesFreed; only V and the size differ
    /// between sprite 0 and the rest.
    /// </summary>
    public void BuildScreenSprites()
    {
        var sprites = new ScreenSprite[ScreenSpriteCount];
        for (int n = 0; n < sprites.Length; n++)
        {
            short size = (short)(n == 0 ? 16 : 8);
            sprites[n] = new ScreenSprite
            {
                X = 0xA0, Y = 0x70, Red = 0x80, Green = 0x80, Blue = 0x80, U = 0xE0, V = (byte)(n == 0 ? 0x70 : 0x60),
                Clut = ScreenSpriteClut, Width = size, Height = size,
            };
        }
        ScreenSprites = sprites;
        ScreenSpritesFreed = false;
    }

    public void BeginFrame() => ScreenSpritesDrawn.Clear();

    /// <summary>The battle controller's uploaded graphic.</summary>
    public byte[]? TextureFile;

    /// <summary>800add74.</summary>
    public int ScreenMode;
    /// <summary>800add78.</summary>
    public int ScreenTicks;

    /// <summary>Whether the 64x256 region at (960,256) has been saved.</summary>
    public bool ParticlePageSaved;
    /// <summary>The saved words of that region.</summary>
    public ushort[]? ParticlePage;
    /// <summary>
    /// The same corner as ScreenSpritePageX and ScreenSpritePageY; the region is 64x256 16-bit
    /// words.
    /// </summary>
    public const int ParticleX = 960, ParticleY = 256, ParticleWidth = 64, ParticleHeight = 256;

    public void SaveParticlePage(IFieldHost host)
    {
        // A second save before a restore keeps the first saved words, so nested saves restore the
        // oldest contents.
        if (ParticlePageSaved) return;
        ParticlePageSaved = true;
        ParticlePage = host.StoreImage(ParticleX, ParticleY, ParticleWidth, ParticleHeight);
    }

    public void RestoreParticlePage(IFieldHost host)
    {
        if (!ParticlePageSaved) return;
        // The flag drops before the load, so the page counts as unsaved even if the load below
        // throws.
        ParticlePageSaved = false;
        host.LoadImage(ParticleX, ParticleY, ParticleWidth, ParticleHeight,
            ParticlePage ?? throw new InvalidOperationException("800adb34 is set without saved particle page words."));
        ParticlePage = null;
    }

    /// <summary>Scales the three 5-bit channels of a colour word by weight/32 the way the GPF instruction does, keeping
    /// the semitransparency bit; a nonzero word never scales to 0.</summary>
    public static ushort Scale(ushort word, int weight)
    {
        // Multiplies by IR0 in 1:4096 and saturates to 16 bits, as the MAC-to-IR step does.
        int Gpf(int channel, int ir0) => Math.Clamp((int)((long)channel * (short)ir0 >> 12), -32768, 32767);
        // Weights above 32 are capped, so ir0 tops out at 4096 (1.0); weight 16 gives 2048, and
        // red 0x10 scales to 8.
        int ir0 = Math.Min(weight, 32) << 7;
        int red = Gpf(word & 0x1F, ir0) & 0x1F;
        // Green and blue are scaled in place; the mask drops bits that fall below each channel's
        // field.
        int green = Gpf(word & 0x3E0, ir0) & 0x3E0;
        int blue = Gpf(word & 0x7C00, ir0) & 0x7C00;
        int scaled = red | green | blue;
        // For example, 0x8000 alone scales to 0 and comes back as 0x8001.
        if (word != 0 && scaled == 0) scaled = 1;
        return (ushort)((word & 0x8000) | scaled);
    }

    /// <summary>800adb70.</summary>
    public ushort PanoramaX, PanoramaY, PanoramaWidth, PanoramaHeight;
    /// <summary>800adb80, 800adb84, 800adb88 and 800adb8c.</summary>
    public ushort Panorama88, PanoramaPalette, PanoramaDepth, PanoramaTurns;
    /// <summary>800ada90, 800ada98 and 800ada94.</summary>
    public int Anchor90, Anchor98, Anchor94;
    /// <summary>The backdrop gradient words.</summary>
    public readonly byte[] Gradient = new byte[12];
    public ushort GradientAc, GradientAe, GradientB0, GradientSet;

    /// <summary>Every sprite drawn this frame, sprite 0 first.</summary>
    public readonly List<int> ScreenSpritesDrawn = new();

    /// <summary>Steps the overlay and every texture strip, then uploads the scaled palette if one is pending.</summary>
    public void Frame(IFieldHost host)
    {
        Observer?.Frame(ref ObserverCounter, host.Camera.DrawnViewHeading, host.Camera.EyeDrawn, host.Camera.TargetDrawn,
            host.Ratan2);
        foreach (var strip in Strips) Step(strip, host);
        // The upload is one-shot: the flag clears after one load, and a set flag with no Scaled
        // words throws.
        if (PaletteUpload)
        {
            host.LoadImage(PaletteX, PaletteY, PaletteWidth, PaletteHeight,
                Scaled ?? throw new InvalidOperationException("800adbb4 is set without scaled palette words."));
            PaletteUpload = false;
            if (Capture == null) Scaled = null;
        }
    }

    /// <summary>Advances each column of a strip by its velocity and moves it to the target with its wrapped part.</summary>
    public static void Step(TextureStrip strip, IFieldHost host)
    {
        // Width is read as unsigned 16 bits; zero is rejected because the modulo below divides by
        // it.
        int width = (ushort)strip.Width;
        if (width == 0) throw new InvalidOperationException("Texture strip of width 0: 80027eac divides by it (break 7).");
        // Source rows start at Y and target rows at TargetY; each band is Rows tall, and the next
        // one starts Rows lower.
        int x = (ushort)strip.Y, targetX = (ushort)strip.TargetY;
        for (int n = 0; n < strip.Strips; n++)
        {
            // The velocity is a signed byte added each frame; the accumulator counts 1/16 pixels,
            // so velocity 16 shifts one pixel per frame.
            strip.Accumulators[n] = (short)(strip.Accumulators[n] + (sbyte)strip.Velocities[n]);
            // The shifted accumulator is read unsigned before the modulo, so moved is always
            // 0..width-1; width 64 with accumulator 0x0110 gives 17.
            int moved = (ushort)(strip.Accumulators[n] >> 4) % width;
            // Together the two moves rotate the band left by moved: its first moved pixels go to
            // the right end of the target and the rest start at TargetX. When moved is 0, the
            // first move has width 0.
            host.MoveImage(strip.X, (short)x, (short)moved, strip.Rows, (ushort)(strip.TargetX + width - moved), (ushort)targetX);
            host.MoveImage((short)(strip.X + moved), (short)x, (short)(width - moved), strip.Rows, (ushort)strip.TargetX, (ushort)targetX);
            // The source row wraps at 16 bits; the target row is truncated only at the call.
            x = (ushort)(x + strip.Rows);
            targetX += strip.Rows;
        }
    }

    /// <summary>The display areas.</summary>
    public readonly short[] Displays = { 0, 256, 320, 224, 0, 0, 320, 224 };

    public readonly short[] Screens = new short[8];
}
