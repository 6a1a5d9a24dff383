using System;
using System.Buffers.Binary;

namespace Bramezo.Field;

/// <summary>An authored field script as the machine reads it: nothing here but the byte layout
/// of FS\*.BIN, and a signedness query over the same.</summary>
/// <remarks>The file holds a header of signedness bytes, the actor count, and 32 little-endian
/// entry points for each actor (<tt>80047ee4</tt>), with the program after; a variable whose
/// bit is set is <em>unsigned</em>, anything else <em>signed</em> (<tt>FUN_80047d9c</tt>,
/// <tt>80047e10</tt>).</remarks>
public sealed class FieldScript
{
    public const int SignednessBytes = 0x80;
    public const int ActorCountOffset = SignednessBytes;
    public const int EntryTable = SignednessBytes + 4;
    /// <summary>Entry points an actor's table holds (<tt>TABLE_COUNT</tt>, <tt>0x20</tt>).</summary>
    public const int SlotsPerActor = 32;
    private readonly byte[] _file;

    public FieldScript(byte[] file)
    {
        if (file.Length < EntryTable) throw new System.IO.InvalidDataException(
            $"Field script is {file.Length} bytes; the header needs 0x{EntryTable:x}.");
        _file = file;
        long actors = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(ActorCountOffset));
        // The count is read as a uint into a long so a huge count cannot overflow the bound. Each
        // actor's table takes 32 halfwords, 64 bytes.
        if (actors > 1024 || EntryTable + actors * SlotsPerActor * 2 > file.Length)
            throw new System.IO.InvalidDataException($"Field script actor count {actors} does not fit {file.Length} bytes.");
        ActorCount = (int)actors;
        CodeStart = EntryTable + ActorCount * SlotsPerActor * 2;
        // Code is a view over the same array as File, starting right after the last actor's table.
        Code = file.AsMemory(CodeStart);
    }

    public int ActorCount { get; }
    /// <summary>Where the bytecode begins: past the table, at <tt>DAT_80047ee0</tt>.</summary>
    public int CodeStart { get; }
    /// <summary>The bytecode block (<tt>800498c4</tt>), kept in a block of its own.</summary>
    public System.ReadOnlyMemory<byte> Code { get; }
    public System.ReadOnlySpan<byte> File => _file;

    /// <summary>Where an actor's program begins.</summary>
    public int Entry(int actor, int slot)
    {
        if ((uint)actor >= ActorCount) throw new System.ArgumentOutOfRangeException(nameof(actor), $"Actor {actor} of {ActorCount}.");
        if ((uint)slot >= SlotsPerActor) throw new System.ArgumentOutOfRangeException(nameof(slot));
        // For example, actor 2, slot 3 reads the halfword at 0x84 + (2 * 32 + 3) * 2 = 0x10a.
        return BinaryPrimitives.ReadUInt16LittleEndian(_file.AsSpan(EntryTable + (actor * SlotsPerActor + slot) * 2));
    }

    /// <summary>Is this variable unsigned (classified by header bit; else signed).</summary>
    public bool IsUnsigned(int variable)
    {
        if ((uint)variable >= 0x800) throw new System.ArgumentOutOfRangeException(nameof(variable), $"Variable 0x{variable:x} lies outside the 2 KiB bank.");
        // One bit covers each halfword variable, so a 32-bit word spans 64 bytes of the bank. For
        // example, variable 0x46 reads word 1, bit 3. The 0x800 bound keeps reads within the 0x80
        // header bytes.
        int word = variable >> 6, bit = (variable >> 1) & 0x1f;
        return (BinaryPrimitives.ReadUInt32LittleEndian(_file.AsSpan(word * 4)) & (1u << bit)) != 0;
    }
}
