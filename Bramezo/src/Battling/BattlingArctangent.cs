using System;
using System.Buffers.Binary;
using System.IO;
using Bramezo.Disc;

namespace Bramezo.Battling;

/// <summary>
/// The kernel's ratan2 (8004b32c): an angle of 4096 to the turn from the 1025-entry arctangent
/// table that the boot executable carries, read from wherever ratan2 indexes it.
/// </summary>
public sealed class BattlingArctangent
{
    /// <summary>The address of ratan2 in the English build.</summary>
    public const uint Routine = 0x8004B32C;

    /// <summary>One entry per 1/1024 of the ratio, so the last entry is the eighth turn, 512.</summary>
    public const int Entries = 1025;

    private readonly short[] _table;

    private BattlingArctangent(short[] table)
    {
        _table = table;
    }

    public static BattlingArctangent FromExecutable(byte[] executable)
    {
        if (executable.Length < 0x800)
            throw new InvalidDataException("The boot executable has no header.");
        uint load = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(24, 4));
        int at = BramezoExecutable.FileOffset(executable, Routine);
        // The table's address is built by a lui and carried through addiu/addu into the lh that
        // reads the entry; the first such lh names it.
        uint?[] known = new uint?[32];
        uint? table = null;
        for (int i = 0; i < 128 && table is null; i++, at += 4)
        {
            if (at < 0x800 || at + 4 > executable.Length)
                throw new InvalidDataException($"ratan2 ({Routine:x8}) lies outside the boot executable.");
            uint word = BinaryPrimitives.ReadUInt32LittleEndian(executable.AsSpan(at, 4));
            uint op = word >> 26;
            int rs = (int)(word >> 21) & 31, rt = (int)(word >> 16) & 31, rd = (int)(word >> 11) & 31;
            uint offset = (uint)(short)word;
            if (word == 0x03E00008) break; // jr ra
            if (op == 0x0F) known[rt] = (word & 0xFFFF) << 16; // lui
            else if (op == 0x09) known[rt] = known[rs] + offset; // addiu
            else if (op == 0 && (word & 63) == 0x21) // addu
                known[rd] = known[rs] is { } a && known[rt] is null ? a
                    : known[rt] is { } b && known[rs] is null ? b : null;
            else if (op == 0x21 && known[rs] is { } b) table = b + offset; // lh
            else if (op == 0) known[rd] = null;
            else if (op >= 0x08 && op <= 0x26) known[rt] = null;
            known[0] = null;
        }
        if (table is not { } address)
            throw new InvalidDataException($"ratan2 ({Routine:x8}) does not index an arctangent table.");
        long start = 2048L + (address - load);
        if (start < 0x800 || start + Entries * 2 > executable.Length)
            throw new InvalidDataException($"The arctangent table {address:x8} lies outside the boot executable.");
        short[] entries = new short[Entries];
        for (int i = 0; i < Entries; i++)
            entries[i] = BinaryPrimitives.ReadInt16LittleEndian(executable.AsSpan((int)start + i * 2, 2));
        // The table climbs from 0 to the eighth turn.
        if (entries[0] != 0 || entries[Entries - 1] != 512)
            throw new InvalidDataException($"The table at {address:x8} is not the arctangent table.");
        for (int i = 1; i < Entries; i++)
            if (entries[i] < entries[i - 1])
                throw new InvalidDataException($"The table at {address:x8} is not the arctangent table.");
        return new BattlingArctangent(entries);
    }

    /// <summary>
    /// The angle of (x, y), -2048 to 2048 with 1024 along +y. The smaller magnitude over the
    /// larger, in 1/1024 steps, indexes the table; both zero give 0.
    /// </summary>
    public int Atan2(int y, int x)
    {
        bool negativeX = x < 0, negativeY = y < 0;
        if (negativeX) x = -x;
        if (negativeY) y = -y;
        if (x == 0 && y == 0) return 0;
        int angle = y < x ? _table[Ratio(y, x)] : 1024 - _table[Ratio(x, y)];
        if (negativeX) angle = 2048 - angle;
        return negativeY ? -angle : angle;
    }

    /// <summary>Small over large in 1/1024 steps; a small value too wide to shift by 10 bits
    /// divides by the large one shifted down instead.</summary>
    private static int Ratio(int small, int large)
        => (small & 0x7FE00000) == 0 ? (small << 10) / large : small / (large >> 10);
}
