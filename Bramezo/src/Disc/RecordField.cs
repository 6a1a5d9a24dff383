using System.Buffers.Binary;

namespace Bramezo.Disc;

/// <summary>One named field of a character or Gear record: its byte offset and its width.</summary>
public sealed record RecordField(string Name, int Offset, RecordWidth Width)
{
    /// <summary>
    /// Reads the field little-endian from the record. The unsigned widths read as their unsigned
    /// value, so a U32 of 0xffffffff gives 4294967295; S32 keeps its sign.
    /// </summary>
    public long Read(ReadOnlySpan<byte> record) => Width switch
    {
        RecordWidth.U8 => record[Offset],
        RecordWidth.U16 => BinaryPrimitives.ReadUInt16LittleEndian(record[Offset..]),
        RecordWidth.U32 => BinaryPrimitives.ReadUInt32LittleEndian(record[Offset..]),
        RecordWidth.S32 => BinaryPrimitives.ReadInt32LittleEndian(record[Offset..]),
        _ => throw new ArgumentOutOfRangeException(nameof(Width), Width, "A record field is U8, U16, U32 or S32."),
    };
}
