/*
 * Reads the battle overlay's command ring tables into arrays. There are 19 layouts reached through
 * the pointer table at 0x800c2f4c, 26 four-byte entry pages reached through pointers at
 * 0x800c3000, 16 halfword masks at 0x800c3234 and 48 divider bytes at 0x800c3202.
 */
using Bramezo.Disc;

namespace Bramezo.Combat;

/// <summary>
/// One row of a command ring layout: a glyph, its position and its flags.
/// </summary>
public readonly record struct CommandRingRow(
    int Glyph, int X, int Y, int Flags);

public sealed class CommandRingTables
{
    public const int Layouts = 19;
    public const int Pages = 26;
    public const int Masks = 16;

    public CommandRingRow[][] Rows { get; }
    public byte[][] Entries { get; }
    public int[] CommandMasks { get; }
    public byte[] Dividers { get; }

    private CommandRingTables(CommandRingRow[][] rows, byte[][] entries,
        int[] masks, byte[] dividers) =>
        (Rows, Entries, CommandMasks, Dividers) = (rows, entries, masks, dividers);

    public static CommandRingTables Read(BattleOverlayTables overlay)
    {
        var rows = new CommandRingRow[Layouts][];
        // Each layout is a list of 8-byte rows ended by a 0xffff glyph.
        for (var i = 0; i < Layouts; i++)
        {
            var pointer = overlay.Word((uint)(0x800c2f4c + i * 4));
            var entries = new List<CommandRingRow>();
            for (var row = 0; ; row++)
            {
                // A layout with no terminator within 128 rows is treated as bad data rather than
                // being read on without end.
                if (row == 128) throw new InvalidDataException(
                    $"Command ring layout {i} at {pointer:x8} is unterminated.");
                var address = pointer + (uint)(row * 8);
                // The glyph is cast to ushort so that the 0xffff terminator compares equal however
                // PointerHalf returns its value.
                var glyph = (ushort)overlay.PointerHalf(address);
                if (glyph == 0xffff) break;
                entries.Add(new CommandRingRow(glyph,
                    overlay.PointerHalf(address + 2),
                    overlay.PointerHalf(address + 4),
                    (ushort)overlay.PointerHalf(address + 6)));
            }
            rows[i] = entries.ToArray();
        }

        var entriesTables = new byte[Pages][];
        for (var i = 0; i < Pages; i++)
        {
            entriesTables[i] =
                overlay.PointerBytes(overlay.Word((uint)(0x800c3000 + i * 4)), 4).ToArray();
        }
        var masks = new int[Masks];
        for (var i = 0; i < Masks; i++)
        {
            // Masks are kept as unsigned 16-bit values, from 0 to 65535.
            masks[i] = (ushort)overlay.Half((uint)(0x800c3234 + i * 2));
        }
        return new CommandRingTables(rows, entriesTables, masks,
            overlay.Bytes(0x800c3202, 48).ToArray());
    }
}
