using System;
using System.Buffers.Binary;
using Bramezo.Disc;

namespace Bramezo.Field;

/// <summary>8009c0a8 portrait-slot swap, FF618 800913b0 and overlay 800aeae4 rectangle pairs.</summary>
public sealed class FieldPortraits
{
    public readonly short[] Ids = { 255, 255, 255 };
    public readonly short[] States = { 255, 255, 255 };
    public readonly short[] Seconds = new short[3];
    public int Cursor;

    /// <summary>Reads FF618 8009c154's two packed TIM rectangles for one dialogue slot.</summary>
    public static void Upload(PsxVram vram, byte[] overlay, int slot, byte[] first, byte[] second)
    {
        // Each slot row is 16 bytes: two pictures of four little-endian shorts, passed as two
        // pairs.
        int at = 0x3EFF4 + slot * 16;
        short S(int offset) => BinaryPrimitives.ReadInt16LittleEndian(overlay.AsSpan(at + offset));
        // S reads nothing until after this check, so slot must be 0..2 with a full row.
        if ((uint)slot >= 3 || at + 16 > overlay.Length)
            throw new InvalidOperationException($"Portrait slot {slot} has no row in 800aeae4.");
        vram.Upload(PsxTim.Read(first), (S(0), S(2)), (S(4), S(6)), (256, 1));
        vram.Upload(PsxTim.Read(second), (S(8), S(10)), (S(12), S(14)), (256, 1));
    }

    public void Reset()
    {
        for (int index = 0; index < 3; index++)
        {
            Ids[index] = 255;
            States[index] = 255;
        }
        Cursor = 0;
    }

    /// <param name="upload">Overlay slot, file base and either base or detail-TIM file.</param>
    public int Request(int portrait, ref uint flags12C, FieldDialogueWindows windows,
        ReadOnlySpan<byte> files, Action<int, int, int, int> upload)
    {
        // A pending upload is advanced one step per call: 1 uploads and becomes 2, then 2 becomes
        // ready (0). Lookups wait until none is pending, returning -1.
        for (int index = 0; index < 3; index++)
        {
            if (States[index] == 1)
            {
                States[index] = 2;
                upload(index, Ids[index], files[2 * Ids[index]],
                    Seconds[index] != 0 ? files[2 * Ids[index] + 1] : files[2 * Ids[index]]);
                return -1;
            }
            if (States[index] == 2) { States[index] = 0; return -1; }
        }
        // A hit stores the slot in bits 2-4 of flags12C and returns 0.
        for (int index = 0; index < 3; index++)
        {
            if (Ids[index] != portrait) continue;
            flags12C = flags12C & ~0x1Cu | (uint)((index & 7) << 2);
            return 0;
        }
        // Slots are replaced round-robin, skipping any on an open window. When all three are shown
        // nothing changes and -1 is returned.
        for (int attempts = 0; attempts < 3; attempts++)
        {
            if (++Cursor >= 3) Cursor = 0;
            if (windows.Showing(Ids[Cursor])) continue;
            flags12C = flags12C & ~0x1Cu | (uint)((Cursor & 7) << 2);
            Ids[Cursor] = (short)portrait;
            States[Cursor] = 1;
            Seconds[Cursor] = 0;
            // FF618 8009c154 always consumes an even/odd glyph+detail-TIM pair.
            // Two identical entries mean the detail file is optional, not that it
            // may be silently replaced by either duplicate.
            if ((uint)(2 * portrait + 1) >= (uint)files.Length)
                throw new InvalidOperationException($"8009c154: portrait {portrait} is outside the file table 800ae1e0.");
            // The file table holds two entries per portrait. A differing second entry marks the
            // detail picture that upload then receives.
            if (files[2 * portrait + 1] != files[2 * portrait]) Seconds[Cursor] = 1;
            return -1;
        }
        return -1;
    }
}
