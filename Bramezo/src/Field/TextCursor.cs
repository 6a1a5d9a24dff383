using System;

namespace Bramezo.Field;

/// <summary>A position in a text block.</summary>
public readonly record struct TextCursor(byte[] Data, int At)
{
    public byte this[int offset]
    {
        get
        {
            // Only reads past the end are reported here. A negative position falls to the array's
            // own IndexOutOfRangeException.
            if (At + offset >= Data.Length)
                throw new InvalidOperationException($"Text read at 0x{At + offset:x} runs past its {Data.Length}-byte buffer.");
            return Data[At + offset];
        }
    }

    /// <summary>Steps past what has been placed; the following read fetches what comes after.</summary>
    public TextCursor Advance(int count) => this with { At = At + count };

    /// <summary>The cursor moved to a message: the little-endian halfword at byte
    /// 4 + 2 * <paramref name="index"/> holds its offset from here.</summary>
    public TextCursor Message(int index)
    {
        // The offset counts from the current At, not from the buffer start. For example, 0x0120
        // stored at bytes 6-7 from At 0x40 gives 0x160.
        return this with { At = At + (this[4 + 2 * index] | (this[5 + 2 * index] << 8)) };
    }
}
