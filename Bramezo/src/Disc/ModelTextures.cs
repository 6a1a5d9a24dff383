/*
 * Loads a model's texture part into emulated VRAM by recognising one of three layouts from its
 * leading bytes. A first halfword of 0x1200 or 0x1201 hands the whole part to the field stream
 * uploader. Otherwise the part is read as a count plus offset table, and if the first part starts
 * with the TIM magic 0x10, every part is uploaded as a TIM at its own rectangle. Failing that, the
 * part is walked as 16-byte upload headers, each followed by width*height 16-bit words.
 * RelocatePage gives a TIM's page and CLUT words the same relocation.
 */
namespace Bramezo.Disc;

using System;
using System.Buffers.Binary;
using System.IO;

/// Model texture parts are a raw upload stream (magic 0x1200/0x1201), a
/// container of whole TIMs, which carry their own VRAM rectangles, or a list
/// of 0x1100/0x1101 uploads placed at a position plus an offset. Relocated
/// uploads put 0x1100 at 576,256 and 0x1101 at 0,252.
public static class ModelTextures
{
    /// <summary>
    /// Every layout error throws InvalidDataException, and relocate is accepted only for the upload
    /// list. Uploads written before a later record fails stay in VRAM.
    /// </summary>
    public static void Upload(PsxVram vram, byte[] data, bool relocate)
    {
        if (data.Length >= 2)
        {
            // The stream magic occupies the low halfword of what would otherwise be the part
            // count, so it is tested before any count is read.
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(data);
            if (magic is >= 0x1200 and <= 0x1201)
            {
                FieldVram.UploadStream(vram, data);
                return;
            }
        }

        if (data.Length < 4)
        {
            throw new InvalidDataException("Model texture part has no count.");
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data);
        // With a zero count or fewer than 8 bytes, first becomes data.Length, which fails the TIM
        // test below and sends the part to the upload-list path.
        var first = count != 0 && data.Length >= 8
            ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4))
            : data.Length;

        // Only the first offset is inspected to tell a TIM container from an upload list. The long
        // cast stops first + 8 from overflowing for offsets near int.MaxValue.
        if (first >= 0 && (long)first + 8 <= data.Length &&
            BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(first)) == 0x10u)
        {
            if (relocate)
            {
                throw new InvalidDataException(
                    "A TIM texture container cannot be relocated: its TIMs carry their own VRAM rectangles.");
            }

            // Split applies its default limits, so a TIM container with more than 255 parts or
            // descending offsets throws.
            foreach (var tim in ResourceContainer.Split(data))
            {
                vram.Upload(PsxTim.Read(tim));
            }

            return;
        }

        if (count < 0 || 4L + ((long)count * 4) > data.Length)
        {
            throw new InvalidDataException(
                $"Model texture upload count {count} is invalid for {data.Length} bytes.");
        }

        // The offset table is skipped; records are read back to back, so each record's position
        // comes from the previous record's size.
        var position = 4 + (count * 4);
        for (var upload = 0; upload < count; upload++)
        {
            if (position + 16 > data.Length)
            {
                throw new InvalidDataException($"Model texture upload {upload} header is truncated.");
            }

            // Header: uint32 kind, then uint16 x, y, offsetX, offsetY, width and height, with
            // pixel words following at +16.
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
            int x = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 4));
            int y = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 6));
            var offsetX = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 8));
            var offsetY = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 10));
            var width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 12));
            var height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 14));
            if (kind is not (0x1100 or 0x1101))
            {
                throw new InvalidDataException(
                    $"Model texture upload {upload} kind {kind:#x} is not 0x1100/0x1101.");
            }

            // Only the base moves; the offsets are still added, so a relocated 0x1101 with offset
            // 16,2 lands at 16,254.
            if (relocate)
            {
                if (kind == 0x1100)
                {
                    (x, y) = (576, 256);
                }
                else
                {
                    (x, y) = (0, 252);
                }
            }

            // The 2L keeps the pixel byte count in long arithmetic.
            if (position + 16 + (width * height * 2L) > data.Length)
            {
                throw new InvalidDataException(
                    $"Model texture upload {upload} ({width}x{height}) leaves the part.");
            }

            vram.Write(x + offsetX, y + offsetY, width, height, data.AsSpan(position + 16));
            // A 16x16 upload advances 16 + 512 = 528 bytes.
            position += 16 + (width * height * 2);
        }
    }

    /// A tim's texture page and CLUT attributes rebased: the texture page
    /// moves to 576,256 and the CLUT to row 252, keeping its low column bits.
    public static (int Status, int Clut) RelocatePage(int status, int clut) =>
        ((status & ~0x1f) | 25, (clut & 0x0f) | 0x3f00);
}
