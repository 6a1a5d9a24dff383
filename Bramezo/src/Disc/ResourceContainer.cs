namespace Bramezo.Disc;

using System;
using System.Buffers.Binary;
using System.IO;

/// Resource containers share a layout - uint32 part count, then one
/// uint32 file offset per part, 0 for an empty part. Containers whose parts
/// are not in ascending offset order are read with ascending: false, where a
/// part runs to the next larger offset.
public static class ResourceContainer
{
    /// The validated offset table.
    public static int[] Offsets(byte[] data, int minCount = 1, int maxCount = 255, bool ascending = true)
    {
        if (data.Length < 4)
        {
            throw new InvalidDataException("Resource container has no count.");
        }

        var count = BinaryPrimitives.ReadInt32LittleEndian(data);
        // The count is range-checked before the multiply and the sum is taken in long, so the
        // table-size check cannot overflow. Three parts need at least 16 bytes.
        if (count < minCount || count > maxCount || 4L + (long)count * 4 > data.Length)
        {
            throw new InvalidDataException(
                $"Resource container count {count} is invalid for {data.Length} bytes.");
        }

        var offsets = new int[count];
        var previous = 0;
        for (var Part = 0; Part < count; Part++)
        {
            offsets[Part] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4 + (Part * 4)));
            // A non-zero offset must lie past the offset table. It may equal the file length,
            // which gives an empty part. With three parts the lowest legal offset is 16.
            if (offsets[Part] != 0 && (offsets[Part] < 4 + (count * 4) || offsets[Part] > data.Length))
            {
                throw new InvalidDataException(
                    $"Resource container part {Part} starts at 0x{offsets[Part]:x}, outside {data.Length} bytes.");
            }

            if (ascending && offsets[Part] != 0)
            {
                // Zero offsets are left out of the order check, and equal offsets pass, giving
                // empty parts.
                if (offsets[Part] < previous)
                {
                    throw new InvalidDataException("Resource container offsets are not ascending.");
                }

                previous = offsets[Part];
            }
        }

        return offsets;
    }

    /// One part; a part runs to the next larger offset or to the end of the
    /// file. Empty parts are null.
    public static byte[]? At(byte[] data, int index, bool ascending = true)
    {
        var offsets = Offsets(data, 1, 255, ascending);
        // The unsigned compare rejects negative indexes as well as those past the table.
        if ((uint)index >= (uint)offsets.Length || offsets[index] == 0)
        {
            return null;
        }

        var from = offsets[index];
        var end = data.Length;
        // The nearest larger offset is used whatever the ascending setting, so unordered
        // containers read correctly here too.
        foreach (var offset in offsets)
        {
            if (offset > from && offset < end)
            {
                end = offset;
            }
        }

        return data[from..end];
    }

    /// Every part in container order; empty parts are empty arrays.
    public static byte[][] Split(byte[] data, int minCount = 1, int maxCount = 255, bool ascending = true)
    {
        var offsets = Offsets(data, minCount, maxCount, ascending);
        var parts = new byte[offsets.Length][];
        for (var Part = 0; Part < offsets.Length; Part++)
        {
            var from = offsets[Part];
            if (from == 0)
            {
                parts[Part] = [];
                continue;
            }

            var end = data.Length;
            if (ascending)
            {
                // Offsets are known to be ascending here, so the next non-zero entry is where this
                // part ends.
                for (var next = Part + 1; next < offsets.Length; next++)
                {
                    if (offsets[next] != 0)
                    {
                        end = offsets[next];
                        break;
                    }
                }
            }
            else
            {
                foreach (var offset in offsets)
                {
                    if (offset > from && offset < end)
                    {
                        end = offset;
                    }
                }
            }

            parts[Part] = data[from..end];
        }

        return parts;
    }
}
