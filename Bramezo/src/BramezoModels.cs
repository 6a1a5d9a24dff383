/*
 * Little-endian readers and writers over byte spans, plus a controller that decides whether a boot
 * or battle movie exists on a disc and tracks when it ends or is skipped from the pad. The
 * controller takes one pad word per Pass call and a frame number per Frame call. It reports
 * completion through Ended and through the return value of Pass.
 */
using System;
using System.Buffers.Binary;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>
/// The plain readers and writers rely on span slicing and fixed-size reads, so an offset past the
/// end throws. The OrZero readers return 0 instead.
/// </summary>
internal static class BramezoBinary
{
    public static ushort U16(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
    public static short S16(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadInt16LittleEndian(data[at..]);
    public static uint U32(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadUInt32LittleEndian(data[at..]);
    public static int S32(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadInt32LittleEndian(data[at..]);

    /// <summary>
    /// Needs two whole bytes: with a 10-byte span, an offset of 9 or a negative offset returns 0.
    /// </summary>
    public static ushort U16OrZero(ReadOnlySpan<byte> data, int at)
        => at >= 0 && at + 2 <= data.Length ? BinaryPrimitives.ReadUInt16LittleEndian(data[at..]) : (ushort)0;

    /// <summary>
    /// Reads the same bits as signed, so 0xFFFF gives -1.
    /// </summary>
    public static short S16OrZero(ReadOnlySpan<byte> data, int at)
        => unchecked((short)U16OrZero(data, at));

    public static uint U32OrZero(ReadOnlySpan<byte> data, int at)
        => at >= 0 && at + 4 <= data.Length ? BinaryPrimitives.ReadUInt32LittleEndian(data[at..]) : 0;

    public static void Set8(Span<byte> data, int at, int value) => data[at] = (byte)value;
    /// <summary>
    /// Only the low 16 bits are kept, so a value of 0x12345 writes 0x2345.
    /// </summary>
    public static void Set16(Span<byte> data, int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(data[at..], (short)value);
    public static void Set32(Span<byte> data, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(data[at..], value);
    public static void Set32(Span<byte> data, int at, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(data[at..], value);

    /// <summary>
    /// The count is clamped to the bytes left. With 10 bytes, pc 8 and count 4 give the hex of 2
    /// bytes. An out-of-range pc or a count of 0 or less gives an empty string.
    /// </summary>
    public static string HexBytes(ReadOnlySpan<byte> code, int pc, int count)
        => pc >= 0 && pc < code.Length && count > 0
            ? Convert.ToHexStringLower(code.Slice(pc, Math.Min(count, code.Length - pc)))
            : "";
}

/// <summary>Decides whether a boot or battle movie is on the disc, and tracks
/// its last frame and the pad presses that skip it.</summary>
public sealed class BramezoBootProgram
{
    public const int Mode = 6;
    public const int MovieMode = 1;
    public const int NextMode = 1;
    public const int LastFrame = 233;
    public const int FirstFrame = 1;
    public const int Sector = 0;
    public const int AudioChannel = 1;
    /// <summary>The pad buttons that skip the movie.</summary>
    public const int SkipButtons = 0x040 | 0x800;
    /// <summary>Frames the same pad must be held before it counts again.</summary>
    public const int RepeatDelay = 0x5a;

    /// <summary>
    /// Repeat state for Pass: the last pad word, how many frames it has been held, and the hold
    /// length after which it counts as a new press (90 at first, then 1).
    /// </summary>
    private int _previous;
    private int _held;
    private int _delay = RepeatDelay;
    public int FinalFrame { get; } = LastFrame;
    public int Next { get; } = NextMode;

    /// When set, pad input cannot skip the movie.
    public bool SkipLocked { get; }
    public int MovieFile { get; }
    public bool Plays { get; }
    public int Ending { get; private set; }
    public bool Ended => Ending == 1;

    /// True once a button press skipped the movie.
    public bool Skipped { get; private set; }
    public Action<int, int>? CdVolume { get; set; }

    public BramezoBootProgram(BramezoDisc disc)
    {
        // Disc 1 uses selector 16 and movie file 18; any other disc uses selector 7 and file 9.
        // The entry at Directories[25] - 1 holds a negative size whose magnitude is taken as a
        // count. An out-of-range index or a non-negative size gives 0, and then nothing plays.
        // Example: a size of -20 lets both selectors play, while -10 lets only 7 play.
        int selector = disc.DiscNumber == 1 ? 16 : 7;
        MovieFile = selector + 2;
        int index = disc.Directories[25] - 1;
        int count = index >= 0 && index < disc.Entries.Count && disc.Entries[index].Size < 0
            ? -disc.Entries[index].Size : 0;
        Plays = selector < count;
    }

    public BramezoBootProgram(BramezoDisc disc, int mode, int selector, int skipLock, int lastFrame)
        : this(disc, selector)
    {
        // Bit 128 of mode replaces the default last frame of 233 with lastFrame. Any nonzero
        // skipLock stops the pad from skipping.
        if ((mode & 128) != 0)
            FinalFrame = lastFrame;
        SkipLocked = skipLock != 0;
        Next = NextMode;
    }

    private BramezoBootProgram(BramezoDisc disc, int selector)
    {
        MovieFile = selector + 2;
        int index = disc.Directories[25] - 1;
        int count = index >= 0 && index < disc.Entries.Count && disc.Entries[index].Size < 0
            ? -disc.Entries[index].Size : 0;
        Plays = selector < count;
    }

    public void Frame(int frame)
    {
        // Ending only moves from 0 to 1 here, so a skip countdown already in progress is not cut
        // short.
        if (Ending == 0 && frame >= FinalFrame) Ending = 1;
    }

    private void Skip()
    {
        CdVolume?.Invoke(0, 10);
        Ending = 5;
        Skipped = true;
    }

    /// <summary>
    /// Returns true once the movie should stop. A new press of bit 6 or bit 11, the two SkipButtons
    /// bits, calls Skip unless skipping is locked. Ending then counts down from 5 to 1, across this
    /// call and the next three, and the fifth call from the skip returns true.
    /// </summary>
    public bool Pass(int pad)
    {
        int previous = _previous;
        _previous = pad;
        if (previous != pad || previous == 0)
        {
            _delay = RepeatDelay;
            _held = 0;
        }
        else
        {
            // Counts the frames the same pad stays held.
            if (++_held > _delay)
            {
                previous = 0;
                _delay = 1;
                _held = 0;
            }
        }

        if (!SkipLocked && (previous & (1 << 6)) == 0 && (pad & (1 << 6)) != 0) Skip();
        if (!SkipLocked && (previous & (1 << 11)) == 0 && (pad & (1 << 11)) != 0) Skip();
        if (Ending == 1) return true;
        if (Ending > 1) Ending--;
        return false;
    }
}
