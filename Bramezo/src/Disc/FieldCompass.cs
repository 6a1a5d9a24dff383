using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Bramezo.Disc;

/// <summary>
/// The field minimap's three pictures: the dial, the glyph sheet and the shadow.
/// </summary>
public sealed record FieldCompassArt(
    FieldCompassPage Dial,
    FieldCompassPage Glyphs,
    FieldCompassPage Shadow);

public sealed class FieldSharedResources
{
    /// <summary>The overlay's compass page records: 12-byte rows of shorts (pixel mode at 0,
    /// x, y, CLUT x, CLUT y at 4..10).</summary>
    public const uint CompassPages = 0x800ADE00;

    /// <summary>
    /// Built once per disc. The weak table lets the cached set go when the disc object is
    /// collected.
    /// </summary>
    public static FieldSharedResources For(BramezoDisc disc)
        => Cache.GetValue(disc, d => new FieldSharedResources(d));

    /// <summary>The overlay file's unpacked payload (directory 0, file 14).</summary>
    public byte[] Overlay { get; }
    /// <summary>The shared bundle (directory 4, file 165).</summary>
    public byte[] SharedBundle { get; }
    public FieldVram.Placement[] Placements { get; }
    /// <summary>VRAM as the fixed shared set builds it.</summary>
    public PsxVram SharedVram { get; }
    /// <summary>The minimap's pictures inside <see cref="SharedVram"/>.</summary>
    public FieldCompassArt Compass { get; }

    public FieldSharedResources(BramezoDisc disc)
    {
        Overlay = BramezoDisc.Unpack(disc.DirectoryFile(FieldVram.OverlayDirectory, FieldVram.OverlayFile));
        SharedBundle = disc.DirectoryFile(4, FieldVram.SharedFile);
        // The placements must be read before the shared uploads and compass checks, which both
        // index them.
        Placements = FieldVram.ReadPlacements(Overlay);
        SharedVram = new();
        FieldVram.UploadShared(SharedVram, SharedBundle, Placements);
        Compass = ReadCompass(SharedBundle, Overlay, Placements);
    }

    private static readonly ConditionalWeakTable<BramezoDisc, FieldSharedResources> Cache = new();

    /// <summary>The compass's three shared pictures, and proof the placement table is what
    /// they were read through: each overlay record's TIM parameters must match the TIM the
    /// placement uploads (pixel mode, position, CLUT position).</summary>
    private static FieldCompassArt ReadCompass(byte[] bundle, byte[] overlay, FieldVram.Placement[] placements)
    {
        FieldCompassPage Page(int row, int index)
        {
            int at = FieldVram.OverlayOffset(overlay, CompassPages) + row * 12;
            // S is only called after the bounds check on the next line.
            short S(int offset) => BinaryPrimitives.ReadInt16LittleEndian(overlay.AsSpan(at + offset));
            if (at + 12 > overlay.Length) throw new InvalidDataException("Field overlay too short for the compass pages at 800ade00.");
            int w = S(0), x = S(4), y = S(6), cx = S(8), cy = S(10);
            var tim = FieldVram.SharedTim(bundle, index);
            var placed = placements[index];
            // The pixel mode must be 0 (4-bit) or 1 (8-bit); 4 << w turns it into the bit depth
            // shown in the error.
            if (tim.Clut is null || tim.PixelMode != w || w > 1)
                throw new InvalidDataException($"Shared compass TIM {index} is not a {4 << w}-bit TIM with a CLUT.");
            if (placed.X != x || placed.Y != y || placed.ClutX != cx || placed.ClutY != cy)
                throw new InvalidDataException($"Compass page row {row} ({x},{y}) CLUT ({cx},{cy}) is not where shared TIM {index} was placed.");
            // The CLUT id packs y × 64 plus x / 16: CLUT (256, 480) gives 30736. Texel width is
            // the width in VRAM words times 4 >> w, so 16 words at 4 bits give 64 texels.
            return new FieldCompassPage(x, y, w, cy << 6 | cx >> 4,
                tim.Pixels.Width * (4 >> w), tim.Pixels.Height);
        }
        // Rows 0, 1 and 2 describe bundle TIMs 0, 2 and 3. TIM 1 is not part of the compass.
        var art = new FieldCompassArt(Page(0, 0), Page(1, 2), Page(2, 3));
        // The dial is 64 × 64, the glyph sheet 16 × 64 and the shadow 32 × 32 texels; any other
        // size fails the load.
        if (art.Dial.Texels != 64 || art.Dial.Height != 64
            || art.Glyphs.Texels != 16 || art.Glyphs.Height != 64
            || art.Shadow.Texels != 32 || art.Shadow.Height != 32)
            throw new InvalidDataException("Shared compass artwork has unexpected sizes.");
        return art;
    }
}
