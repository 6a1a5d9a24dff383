using System;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Combat;

/// <summary>The battle's opening buffer: two lattices of generated pieces laid out after
/// a fixed header, with the remaining bytes taken from the entry capture pattern.</summary>
public sealed class BattleEntryCapture
{
    /// <summary>The size of the modelled buffer.</summary>
    public const int BufferSize = 69500;

    /// <summary>Offset of the first generated piece.</summary>
    public const int FirstPiece = 60;

    /// <summary>Bytes per generated piece.</summary>
    public const int PieceSize = 124;

    /// <summary>
    /// Each set is a 20 by 14 lattice, so Pieces is 560.
    /// </summary>
    public const int Columns = 20;
    public const int Rows = 14;
    public const int Sets = 2;
    public const int Pieces = Columns * Rows * Sets;

    /// <summary>Overlay address of the launch vector's X word; its Y word follows.</summary>
    public const uint LaunchVector = 0x800C35C4;

    /// <summary>Offset of the buffer within the capture pattern.</summary>
    public const int CaptureOffset = 0x0001F084;

    /// <summary>Only bytes below this capture offset are specified.</summary>
    public const int CapturedBytes = 0x23000;

    private readonly Piece[] _pieces;

    private BattleEntryCapture(Piece[] pieces)
    {
        _pieces = pieces;
    }

    /// <summary>The generated random fields for one projectile.</summary>
    public readonly record struct Piece(short SpinX, short SpinY, short SpinZ, int X, int Y,
        int Z, int Delay, int VelocityX, int VelocityY, int VelocityZ, int Gravity);

    public Piece this[int index] => _pieces[index];

    /// <summary>Builds the two offset lattices and their launches.</summary>
    public static BattleEntryCapture Initialize(Func<int> random, BattlingArctangent arctangent,
        int launchX, int launchY)
    {
        var pieces = new Piece[Pieces];
        // Computed once per call, since it depends on no loop value.
        int ninety = BattlingMath.SquareRoot0(38144) << 10;
        int next = 0;
        for (int set = 0; set < Sets; set++)
        {
            // Each set scans the columns varying fastest and uses its own origin.
            for (int row = 0; row < Rows; row++)
            {
                // Seven draws per piece, always in this order, so reordering any of them shifts
                // every later value away from the capture.
                for (int column = 0; column < Columns; column++)
                {
                    // Set 0 spans -3424 to 3232 and set 1 spans -3232 to 3424, so the sets sit 192
                    // apart.
                    int y = row * 512 + (set == 0 ? -3424 : -3232);
                    // The shift applies after the subtraction, so column 0 of set 0 gives (0 -
                    // 155) << 5 = -4960 and column 19 gives 4768.
                    int x = column * 16 - (set == 0 ? 155 : 149) << 5;
                    int z = 16384;
                    int launchZ = (-500 - random() % 1000) << 16;

                    // The coordinates stay within 16 bits, so these casts leave them unchanged.
                    int distance = BattlingMath.SquareRoot0((short)x * (short)x + (short)y * (short)y);
                    int radius = distance >> 10;
                    int azimuth = arctangent.Atan2(y, x) + 1536 + random() % 1024;
                    int elevation = (distance << 11) / ninety - 32 + random() % 64;

                    var attitude = new BattlingMatrix();
                    BattlingMath.RotMatrixZyx(0, (short)elevation, (short)azimuth, ref attitude);
                    var fallback = new BattlingVector(launchX, launchY, launchZ);
                    BattlingMath.Apply(in attitude, in fallback, out BattlingVector launch);
                    // Here % binds before <<, so a nonnegative draw gives a result from 51456 up
                    // to 460800.
                    int delay = 460800 - (random() % 1600 << 8);

                    short spinX = (short)((random() & 0xff) - 0x7f);
                    short spinY = (short)((random() & 0xff) - 0x7f);
                    short spinZ = (short)((random() & 0x1ff) - 0xff);
                    pieces[next++] = new Piece(spinX, spinY, spinZ, x, y, z, radius,
                        launch.X, launch.Y, launch.Z, delay);
                }
            }
        }
        return new BattleEntryCapture(pieces);
    }

    /// <summary>Initializes from the disc's arctangent table and the overlay's launch words.</summary>
    public static BattleEntryCapture Initialize(BramezoDisc disc, Func<int> random)
    {
        var overlay = new BattleOverlayTables(disc);
        var arctangent = BattlingArctangent.FromExecutable(disc.Executable());
        return Initialize(random, arctangent, (int)overlay.Word(LaunchVector),
            (int)overlay.Word(0x800C35C8));
    }

    public byte? Byte(int offset)
    {
        // The unsigned cast also rejects negative offsets.
        if ((uint)offset >= BufferSize) return null;
        if (offset < FirstPiece)
        {
            // The first set has no preceding primitive. Its captured words supply the rest.
            if ((offset is >= 4 and < 8) || (offset is >= 32 and < 36)) return null;
            return offset >= 56 && offset < FirstPiece ? (byte)0 : Captured(offset);
        }

        // 60 + 560 * 124 = 69500, so the index never passes the last piece.
        int index = (offset - FirstPiece) / PieceSize;
        int at = (offset - FirstPiece) % PieceSize;
        Piece piece = _pieces[index];
        int column = index % Columns;
        // The second set's indices wrap back to row 0.
        int row = index / Columns % Rows;
        int set = index / (Columns * Rows);
        switch (at)
        {
            case < 6: return 0;
            case < 8: return Captured(offset);
            case < 14: return Half(at - 8, piece.SpinX, piece.SpinY, piece.SpinZ);
            case < 16: return Captured(offset);
            case < 28: return Word(at - 16, piece.X, piece.Y, piece.Z);
            case < 36: return Captured(offset);
            // Two 32-byte primitives share one pattern, and their unfixed bytes fall back to the
            // capture.
            case < 100: return Primitive((at - 36) % 32, column, row, set) ?? Captured(offset);
            case < 104: return Word(at - 100, piece.Delay, 0, 0);
            case < 116: return Word(at - 104, piece.VelocityX, piece.VelocityY, piece.VelocityZ);
            case < 120: return Captured(offset);
            case < 124: return Word(at - 120, piece.Gravity, 0, 0);
        }
        return Captured(offset);
    }

    /// <summary>The fixed quad primitive bytes inside one piece.</summary>
    private static byte? Primitive(int at, int column, int row, int set)
    {
        // Left repeats 0, 16, 32, 48 every four columns.
        int left = column * 16 & 63;
        int right = left + 16;
        int top = row * 16 & 255;
        int bottom = row * 16 + 16 & 255;
        // Column 0 gives 304 | 704 >> 6 = 0x13B, and column 19 gives 0x13F.
        int clut = 304 | (0x2c0 + column * 16 & 1023) >> 6;
        switch (at)
        {
            case 3: return 7;
            case 4 or 5 or 6: return 255;
            case 7: return 36;
            // Set 1 takes the opposite corner here and at byte 21.
            case 12: return set == 0 ? (byte)left : (byte)right;
            case 13: return (byte)top;
            case 20: return (byte)right;
            case 21: return set == 0 ? (byte)top : (byte)bottom;
            case 22: return (byte)clut;
            case 23: return (byte)(clut >> 8);
            case 28: return (byte)left;
            case 29: return (byte)bottom;
        }
        return null;
    }

    /// <summary>The selected little-endian halfword among three.</summary>
    private static byte Half(int at, short a, short b, short c)
    {
        short value = (at >> 1) switch { 0 => a, 1 => b, _ => c };
        return (byte)(value >> ((at & 1) * 8));
    }

    /// <summary>The selected little-endian word among three.</summary>
    private static byte Word(int at, int a, int b, int c)
    {
        int value = (at >> 2) switch { 0 => a, 1 => b, _ => c };
        return (byte)(value >> ((at & 3) * 8));
    }

    private static byte? Captured(int offset)
    {
        int at = CaptureOffset + offset;
        // 0x1F084 + 69500 = 0x30000, but only offsets below 16252 fall under CapturedBytes and
        // yield a byte.
        return at >= CapturedBytes ? null : (byte)((at & 1) != 0 ? 0x80 : 0);
    }

    /// <summary>Builds the entry buffer for the modes that use it, drawing from the world's
    /// random sequence; other modes clear it.</summary>
    public static void Begin(BramezoWorld world, BramezoDisc disc, BattleEntryMode mode)
    {
        // Only these modes draw from the world's random sequence.
        world.EntryCapture = mode == BattleEntryMode.Fire || mode == BattleEntryMode.Scripted
            ? Initialize(disc, world.NextRandom) : null;
    }
}

public sealed class BattleHitTables
{
    public int[] DigitStart { get; } = new int[7];

    public GteMatrix Screen { get; }

    public BattleHitTables(BattleOverlayTables overlay)
    {
        // The seven halfwords end where the screen matrix begins.
        for (int i = 0; i < DigitStart.Length; i++) DigitStart[i] = overlay.Half((uint)(0x800C3752 + i * 2));
        // The halfword at 0x800C3772 is not read, and the words start at the next 4-byte boundary.
        Screen = new GteMatrix(overlay.Half(0x800C3760), overlay.Half(0x800C3762),
            overlay.Half(0x800C3764), overlay.Half(0x800C3766), overlay.Half(0x800C3768),
            overlay.Half(0x800C376A), overlay.Half(0x800C376C), overlay.Half(0x800C376E),
            overlay.Half(0x800C3770), (int)overlay.Word(0x800C3774), (int)overlay.Word(0x800C3778),
            (int)overlay.Word(0x800C377C));
    }
}
