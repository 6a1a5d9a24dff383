/*
 * Parses a PS-X EXE: a 2048-byte header giving entry point, global pointer, load address, text
 * size and stack values, followed by the text. Parse checks the magic and that the text fits;
 * AddressToOffset and Slice then map RAM addresses inside the text to offsets in the array passed
 * to Parse.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace CalnoDex.PS1;

/// <remarks>A PS-X executable: 2 KiB header (entry PC, gp, text base/size, initial stack) + text.</remarks>
public sealed class Ps1Exe {
    public const int HeaderSize = 2048;
    public uint InitialPc { get; }
    public uint InitialGp { get; }
    public uint LoadAddress { get; }
    public uint TextSize { get; }
    public uint StackBase { get; }
    public uint StackOffset { get; }
    private readonly byte[] data;
    public static Ps1Exe Parse(byte[] data) {
        if (data.Length < HeaderSize || Encoding.ASCII.GetString(data, 0, 8) != "PS-X EXE")
            throw new InvalidDataException("Not a PlayStation 1 PS-X EXE executable.");
        // Header fields are little-endian 32-bit words at fixed offsets.
        var pc = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x10));
        var gp = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x14));
        var load = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x18));
        var textSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x1C));
        var stackBase = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x30));
        var stackOffset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x34));
        // Widening to long keeps a huge text size from wrapping: 0x800 + 0xFFFFF800 would overflow
        // uint.
        if (HeaderSize + (long)textSize > data.Length)
            throw new InvalidDataException("PS-X EXE text section extends past end of file.");
        return new Ps1Exe(data, pc, gp, load, textSize, stackBase, stackOffset);
    }
    private Ps1Exe(byte[] data, uint pc, uint gp, uint load, uint textSize, uint stackBase, uint stackOffset) {
        this.data = data; InitialPc = pc; InitialGp = gp; LoadAddress = load; TextSize = textSize; StackBase = stackBase; StackOffset = stackOffset;
    }
    public int AddressToOffset(uint ramAddress) {
        // Masking the top three bits makes KSEG0 and KSEG1 addresses equal to their physical ones:
        // with load 0x80010000, address 0xA0010100 gives offset 2048 + 0x100 = 2304.
        uint a = ramAddress & 0x1FFFFFFF;
        uint b = LoadAddress & 0x1FFFFFFF;
        if (a < b || a - b >= TextSize) throw new ArgumentOutOfRangeException(nameof(ramAddress), $"Address 0x{ramAddress:X8} is outside executable range.");
        return HeaderSize + (int)(a - b);
    }
    /// <summary>
    /// Throws from AsSpan if length runs past the array end, even when the start address is in
    /// range.
    /// </summary>
    public ReadOnlySpan<byte> Slice(uint ramAddress, int length) => data.AsSpan(AddressToOffset(ramAddress), length);
}
