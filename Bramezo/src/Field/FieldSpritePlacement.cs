using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>Where a sprite member sits in VRAM: its image origin and the clut its palettes
/// upload to.</summary>
/// <remarks>Bank 0 reads a row of signed origins for the slot from the archive and puts the
/// clut at (256 + 16 * ClutX, 480 + slot); bank 1 places the image at (640, 256 + 64 * slot)
/// with its clut on line 224 + slot; any other bank at (672, 256 + 64 * slot), clut line
/// 227 + slot (<tt>FUN_8004c488</tt>, <tt>FUN_80037bd8</tt>).</remarks>
public readonly record struct FieldSpritePlacement(
    int Member,
    int Slot,
    (int X, int Y) Origin,
    (int X, int Y) Clut,
    int Variant)
{
    public static FieldSpritePlacement For(FieldArchive archive, in FieldSpriteSetup setup)
    {
        int slot = setup.VramSlot;
        switch (setup.ClutBank)
        {
            case 0:
                // Each slot's row is 8 bytes, but only its first four, the signed x and y, are
                // read.
                if (slot < 0 || slot * 8 + 4 > archive.Raw.Length)
                    throw new InvalidDataException($"Sprite VRAM slot {slot} has no placement row (800b1f78).");
                var row = (
                    X: BinaryPrimitives.ReadInt16LittleEndian(archive.Raw[(slot * 8)..]),
                    Y: BinaryPrimitives.ReadInt16LittleEndian(archive.Raw[(slot * 8 + 2)..]));
                return new FieldSpritePlacement(
                    setup.BankMember, slot,
                    (row.X, row.Y),
                    (256 + 16 * setup.ClutX, 480 + slot),
                    Variant: setup.ClutX & 15);
            case 1:
                // For example, slot 2 places the image at (640, 384) with its clut at (256, 226).
                return new FieldSpritePlacement(setup.BankMember, slot, (640, 256 + 64 * slot), (256, 224 + slot), 0);
            default:
                return new FieldSpritePlacement(setup.BankMember, slot, (672, 256 + 64 * slot), (256, 227 + slot), 0);
        }
    }

    /// <summary>Uploads the palette words of <see cref="Variant"/> to the clut&rsquo;s row;
    /// nothing when the bank has none.</summary>
    public void UploadPalettes(SpriteBank bank, PsxVram vram)
    {
        var words = bank.PaletteWords(Variant);
        // An empty palette returns before the bounds test, so an out-of-range clut then raises
        // nothing.
        if (words.Length == 0) return;
        // VRAM is 1024 by 512 halfwords, and the whole palette must fit on the single clut line.
        if (Clut.X < 0 || Clut.Y < 0 || Clut.X + words.Length > 1024 || Clut.Y >= 512)
            throw new InvalidDataException($"Sprite palettes ({Clut.X},{Clut.Y}) x {words.Length} leave VRAM.");
        vram.Write(Clut.X, Clut.Y, words.Length, 1, words);
    }

    public SpriteSheet Sheet(PsxVram vram) => new(vram, Origin, Clut: Clut);
}
