using System.Buffers.Binary;

namespace Bramezo.Disc;

/// <summary>
/// The game executable's addressing: game code is written against the English build's
/// addresses, and the Japanese build's addresses are translated from them by a fixed table
/// of shifted ranges and one moved address. The English build passes through unchanged.
/// </summary>
public static class BramezoExecutable
{
    /// <summary>Whether the executable is the Japanese pressing's; anything else is addressed as the English build.</summary>
    public static bool IsJapanese(ReadOnlySpan<byte> executable) => BramezoDiscImage.RegionOfExecutable(executable) == BramezoDiscRegion.Japan;

    /// <summary>
    /// The address an English-build reference names, as the Japanese executable places it.
    /// An address outside the translated ranges comes back as named.
    /// </summary>
    public static uint Address(ReadOnlySpan<byte> executable, uint usAddress)
    {
        if (!IsJapanese(executable))
        {
            return usAddress;
        }

        // Arms run from the highest bound down and the first match wins, so their order matters.
        // For example, 0x8005_0300 becomes 0x8004_F9A0, and 0x8004_F100 becomes 0x8004_E7A4.
        return usAddress switch
        {
            >= 0x8005_0238 => usAddress - 0x960,
            >= 0x8004_F000 => usAddress - 0x95C,
            >= 0x8003_7B88 => usAddress - 0x158,
            0x8001_C76C => 0x8001_C5F8,
            _ => usAddress,
        };
    }

    /// <summary>The file offset in the executable of an English-build address, translated as the executable's build places it and taken against the address its header gives at byte 24.</summary>
    public static int FileOffset(ReadOnlySpan<byte> executable, uint usAddress)
    {
        var entry = BinaryPrimitives.ReadUInt32LittleEndian(executable.Slice(24, 4));
        // Offset is 2048 plus the distance from the header's address. An address 0x800 past it
        // lands at 4096. An address below it gives a negative offset; only one beyond int's range
        // throws.
        return checked((int)(2048L + Address(executable, usAddress) - entry));
    }
}
