using System.Buffers.Binary;

namespace Bramezo.Disc;

/// <summary>
/// The field overlay's VRAM layout: the shared bundle's TIMs at the placements the overlay
/// records, the archive's sprite pages, its LZ texture stream and finally its own images.
/// </summary>
public static class FieldVram
{
    /// <summary>Directory of the field overlay.</summary>
    public const int OverlayDirectory = 0;
    /// <summary>Within that directory: the field overlay.</summary>
    public const int OverlayFile = 14;
    /// <summary>The overlay's memory base.</summary>
    public const uint OverlayBase = 0x8006FAF0;
    /// <summary>The Japanese overlay is 440 bytes smaller; its links are this much lower than
    /// the US map's.</summary>
    public const int JapanOverlayLength = 260413;
    /// <summary>
    /// The Japanese overlay is told apart by its exact length alone; any other length uses the US
    /// addresses.
    /// </summary>
    public const int JapanOverlayDelta = -440;
    /// <summary>DAT_800adc44's eight rows of six shorts {x, y, clutX, clutY, clutWidth,
    /// clutHeight}, 12-byte stride.</summary>
    public const uint SharedPlacements = 0x800ADC44;
    public const int SharedCount = 8;
    /// <summary>Shared bundle directory entry.</summary>
    public const int SharedFile = 165;

    /// <summary>A link's offset into the overlay in the file as it is on the disc.</summary>
    public static int OverlayOffset(byte[] overlay, uint usAddress)
        => checked((int)(usAddress - OverlayBase) + (overlay.Length == JapanOverlayLength ? JapanOverlayDelta : 0));

    /// <summary>The shared TIM placements from the overlay's DAT_800adc44 array.</summary>
    public static Placement[] ReadPlacements(byte[] overlay)
    {
        int at = OverlayOffset(overlay, SharedPlacements);
        // Eight rows of 12 bytes need 96 bytes from the table's start.
        if (at + SharedCount * 12 > overlay.Length)
            throw new InvalidDataException("Field overlay too short for the shared TIM placements at 800adc44.");
        var placements = new Placement[SharedCount];
        // Each row is 12 bytes, but only its six shorts are read.
        for (int i = 0; i < SharedCount; i++)
            placements[i] = new Placement(Short(12 * i), Short(12 * i + 2), Short(12 * i + 4),
                Short(12 * i + 6), Short(12 * i + 8), Short(12 * i + 10));
        return placements;

        short Short(int offset) => BinaryPrimitives.ReadInt16LittleEndian(overlay.AsSpan(at + offset));
    }

    /// <summary>TIM <paramref name="index"/> inside the shared bundle.</summary>
    public static PsxTim SharedTim(byte[] bundle, int index)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(bundle);
        // The unsigned compare also rejects a negative index or a negative count.
        if ((uint)index >= (uint)count)
            throw new InvalidDataException($"Shared field TIM {index} is not among the bundle's {count}.");
        // Offsets follow the four-byte count, one int per TIM, measured from the bundle's start.
        int at = BinaryPrimitives.ReadInt32LittleEndian(bundle.AsSpan(4 + index * 4));
        if (at < 0 || at >= bundle.Length)
            throw new InvalidDataException($"Shared field TIM {index} starts outside the bundle.");
        return PsxTim.Read(bundle, at);
    }

    /// <summary>The shared uploads, in the overlay's order. A placement's CLUT width or height
    /// of zero keeps the TIM's own.</summary>
    public static void UploadShared(PsxVram vram, byte[] bundle, Placement[] placements)
    {
        for (int i = 0; i < placements.Length; i++)
        {
            var placement = placements[i];
            // Placement i always uploads bundle TIM i, so the two tables must stay index-aligned.
            var tim = SharedTim(bundle, i);
            // A TIM without a CLUT passes no CLUT size.
            vram.Upload(tim, new(placement.X, placement.Y),
                new(placement.ClutX, placement.ClutY),
                tim.Clut is { } clut
                    ? (placement.ClutWidth != 0 ? placement.ClutWidth : clut.Width,
                        placement.ClutHeight != 0 ? placement.ClutHeight : clut.Height)
                    : null);
        }
    }

    /// <summary>The texture stream: 28-byte record headers followed by a transfer table, the
    /// stream ending at a record of width or height zero. Each transfer's rows are copied to
    /// VRAM from their own 2048-byte sector.</summary>
    public static void UploadStream(PsxVram vram, ReadOnlySpan<byte> data)
    {
        int at = 0;
        while (true)
        {
            // Fewer than 28 bytes left ends the stream quietly, like a terminator record.
            if (at + 28 > data.Length) break;
            int kind = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
            int x = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 4)..]);
            int y = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 6)..]);
            int clutX = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 8)..]);
            int clutY = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 10)..]);
            int width = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 12)..]);
            int height = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 14)..]);
            int transfers = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 18)..]);
            // The terminator is recognised before the kind check, so its kind field may hold
            // anything.
            if (width == 0 || height == 0) break;
            if (kind is not (0x1200 or 0x1201))
                throw new InvalidDataException($"Texture stream: record kind {kind:#x} at {at:#x} is not 0x1200/0x1201.");
            if (width > 1024 || height > 1024 || transfers > 1024)
                throw new InvalidDataException($"Texture stream: record at {at:#x} has {width}x{height} in {transfers} transfers.");
            if (at + 28 + transfers * 2 > data.Length)
                throw new InvalidDataException($"Texture stream: transfer table at {at:#x} is truncated.");
            var rows = new int[transfers];
            for (int i = 0; i < transfers; i++) rows[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 28 + i * 2)..]);
            // The header and table are padded to the next 2048 boundary: from 0 with two
            // transfers, 32 bytes round up to 2048.
            at = (at + 28 + transfers * 2 + 0x7ff) & ~0x7ff;
            foreach (int rows_ in rows)
            {
                // A transfer must fit one sector (width × rows × 2 ≤ 2048) and the 1024 × 512
                // VRAM. The destination is the image position plus the CLUT fields.
                if (rows_ > height || width * rows_ * 2 > 2048 || x + clutX + width > 1024 || y + clutY + rows_ > 512)
                    throw new InvalidDataException($"Texture stream: transfer of {width}x{rows_} at ({x + clutX},{y + clutY}) leaves VRAM or its sector.");
                if (at + width * rows_ * 2 > data.Length)
                    throw new InvalidDataException("Texture stream: transfer data is truncated.");
                vram.Write(x + clutX, y + clutY, width, rows_, data[at..]);
                // Successive transfers stack downward in the same column.
                y += rows_;
                // Every transfer starts on its own sector boundary, however little of the sector
                // it uses.
                at = (at + width * rows_ * 2 + 0x7ff) & ~0x7ff;
            }
        }
    }

    /// <summary>The archive's own uploads: a count and the offsets of its TIM runs. Drawn over
    /// the shared pages.</summary>
    public static int UploadArchiveImages(PsxVram vram, byte[] images)
    {
        if (images.Length < 4) throw new InvalidDataException("Field image section has no count.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(images);
        int number = 0;
        if (count < 0 || 4 + count * 4 > images.Length)
            throw new InvalidDataException($"Field image section count {count} does not fit.");
        for (int i = 0; i < count; i++)
        {
            int at = BinaryPrimitives.ReadInt32LittleEndian(images.AsSpan(4 + i * 4));
            if (at < 0 || at >= images.Length)
                throw new InvalidDataException($"Field image {i} starts outside its section.");
            // Each TIM of a run opens with the id word 0x10.
            while (at + 8 <= images.Length && BinaryPrimitives.ReadUInt32LittleEndian(images.AsSpan(at)) == 0x10)
            {
                var tim = PsxTim.Read(images, at);
                vram.Upload(tim);
                number++;
                at += tim.Length;
            }
        }
        // This counts TIMs uploaded, not offset entries.
        return number;
    }

    /// <summary>The archive's sprite pages: for each entry, pictures written side by side
    /// 64 pixels apart at the position the archive's entry records.</summary>
    public static int UploadSpritePages(PsxVram vram, ReadOnlySpan<byte> archive, byte[] pages)
    {
        // An empty section means the field has no sprite pages.
        if (pages.Length == 0) return 0;
        if (pages.Length < 4) throw new InvalidDataException("Field sprite page section has no count.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(pages);
        int number = 0;
        if (count <= 0) return 0;
        // Each page has an eight-byte row at the start of the raw archive (x at 0, y at 2, a word
        // at 6), so the count is bounded by both sections.
        if (count > (pages.Length - 4) / 4 || count > archive.Length / 8)
            throw new InvalidDataException($"Field sprite page section count {count} does not fit.");
        for (int i = 0; i < count; i++)
        {
            int x = BinaryPrimitives.ReadUInt16LittleEndian(archive[(i * 8)..]);
            int y = BinaryPrimitives.ReadUInt16LittleEndian(archive[(i * 8 + 2)..]);
            // Only entries whose archive word at +6 is zero are uploaded.
            if (BinaryPrimitives.ReadInt16LittleEndian(archive[(i * 8 + 6)..]) != 0) continue;
            int entry = BinaryPrimitives.ReadInt32LittleEndian(pages.AsSpan(4 + i * 4));
            if (entry < 0 || entry > pages.Length - 4)
                throw new InvalidDataException($"Field sprite page entry {i} starts outside its section.");
            int pictures = BinaryPrimitives.ReadInt32LittleEndian(pages.AsSpan(entry));
            if (pictures <= 0) continue;
            if (pictures > (pages.Length - entry - 4) / 4)
                throw new InvalidDataException($"Field sprite page entry {i} lists {pictures} pictures past its section.");
            for (int p = 0; p < pictures; p++)
            {
                // Picture offsets are relative to their entry's start.
                long link = (long)entry + BinaryPrimitives.ReadInt32LittleEndian(pages.AsSpan(entry + 4 + p * 4));
                if (link < 0 || link > pages.Length - 4)
                    throw new InvalidDataException($"Field sprite page {i}.{p} starts outside its section.");
                int picture = (int)link;
                int width = BinaryPrimitives.ReadUInt16LittleEndian(pages.AsSpan(picture));
                int height = BinaryPrimitives.ReadUInt16LittleEndian(pages.AsSpan(picture + 2));
                // Picture p is written 64 pixels to the right of its entry's position: p = 2 lands
                // at x + 128. Its pixels follow a four-byte width and height, two bytes per pixel.
                if (x + 64 * p + width > 1024 || y + height > 512 || picture + 4 + width * height * 2 > pages.Length)
                    throw new InvalidDataException($"Field sprite page {i}.{p}: {width}x{height} at ({x + 64 * p},{y}) leaves VRAM or its section.");
                vram.Write(x + 64 * p, y, width, height, pages.AsSpan(picture + 4, width * height * 2));
                number++;
            }
        }
        return number;
    }

    /// <summary>One shared TIM upload: image position plus CLUT position and size.</summary>
    public readonly record struct Placement(int X, int Y, int ClutX, int ClutY, int ClutWidth, int ClutHeight);
}
