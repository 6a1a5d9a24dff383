/*
 * Builds screen geometry for the battle party window: per-slot bars, status-tinted gauges, a
 * three-glyph time label and divider lines. A slot's x origin comes from a nine-entry offset
 * table, indexed by layout*3+slot, plus 96 pixels per slot. Each public method returns false on
 * out-of-range input. The Append methods write at count in the caller's span and advance it. Bar
 * and Scale use the same fixed-point step, which maps percent 0-100 onto 0-56 pixels.
 */
using System;
using System.Runtime.CompilerServices;

namespace Bramezo.Combat;

/// <summary>
/// A horizontal span from X0 to X1 at row Y, as AppendDividers emits.
/// </summary>
public readonly record struct PartyWindowLine(int X0, int X1, int Y);

public static class BattlePartyWindow
{
    public const int Columns = 72;
    /// <summary>
    /// Three layouts by three slots.
    /// </summary>
    public const int LayoutOffsets = 9;
    /// <summary>
    /// Six entries for each total from 0 to 7.
    /// </summary>
    public const int DividerRows = 48;
    public const int RowGlyphs = 11;
    public const int TimeLabelGlyphs = 3;
    public const int Dividers = 6;
    /// <summary>
    /// The first three are Gauge's status values 0-2; ClutCommand tags the vertical gauge.
    /// </summary>
    public const int ClutNormal = 0;
    public const int ClutStatus1000 = 1;
    public const int ClutStatus8000 = 2;
    public const int ClutCommand = 3;

    /// <summary>
    /// Turns leading zero digits into 255, up to leading entries, and stops at the first nonzero:
    /// [0,0,4,2] with leading 3 becomes [255,255,4,2].
    /// </summary>
    private static void Blank(Span<int> digits, int leading)
    {
        for (var i = 0; i < leading && digits[i] == 0; i++) digits[i] = 255;
    }

    public static bool Bar(ReadOnlySpan<int> offsets, int layout, int slot,
        int selector, long apStock, long fuel, long capacity,
        out PartyWindowBar bar, out bool shown)
    {
        bar = default; shown = false;
        if (offsets.Length != LayoutOffsets || (uint)layout > 2 || (uint)slot > 2
            || (uint)selector > byte.MaxValue || apStock is < 0 or > byte.MaxValue
            || fuel is < 0 or > ushort.MaxValue || capacity is <= 0 or > ushort.MaxValue) return false;
        var x = (short)(offsets[(layout * 3) + slot] + 40 + (96 * slot));
        // Selector 1 draws two pixels per AP unit and selector 2 draws fuel; any other valid
        // selector returns true with nothing shown.
        if (selector == 1)
        {
            bar = new(x, 34, (short)(x + (2 * apStock)), 38, 65280);
            shown = true; return true;
        }
        if (selector != 2) return true;
        // Fuel 30 of capacity 100 gives 30 percent, then 168000, then 16 pixels after the shift.
        var scaled = (int)((((uint)fuel * 100u) / (uint)capacity * 5600u * 3518437209ul) >> 45);
        // Integer quarters and eighths: with capacity 100, fuel 25 gets the first color, 12 the
        // second and 11 the third.
        var color = fuel >= capacity / 4 ? 255
            : fuel >= capacity / 8 ? 16776960
            : 16744319;
        bar = new(x, 34, (short)(x + scaled), 38, color);
        shown = true; return true;
    }

    public static bool Gauge(ReadOnlySpan<int> offsets, int layout, int slot,
        bool idle, bool mounted, int character, int readiness, int saved, long fuel, long capacity,
        int status7c, int status84, int status86, out PartyWindowGauge gauge)
    {
        gauge = default;
        if (offsets.Length != LayoutOffsets || (uint)layout > 2 || (uint)slot > 2
            || readiness is < short.MinValue or > short.MaxValue
            || saved is < short.MinValue or > short.MaxValue
            || fuel is < 0 or > ushort.MaxValue || capacity is < 0 or > ushort.MaxValue) return false;
        int percent;
        if (idle)
        {
            if (saved == 0) return false;
            // Readiness 25 of saved 100 leaves 75 percent, which scales to 42 pixels.
            var value = Scale((100 - (readiness * 100 / saved)));
            var xa = (short)(offsets[(layout * 3) + slot] + 45 + (96 * slot));
            // Equals xa + value.
            var xb = (short)(offsets[(layout * 3) + slot] + 44 + (96 * slot) + value + 1);
            // Bit 0x8000 in status84 or status86 outranks bit 0x1000 in status7c.
            var status = ((status84 | status86) & 0x8000) != 0 ? 2 : (status7c & 0x1000) != 0 ? 1 : 0;
            gauge = new(xa, 26, xb, 26, xa, 30, xb, 30, value, status);
            return true;
        }
        // Character 7 and unmounted actors use readiness instead.
        if (mounted && character != 7)
        {
            if (capacity == 0) return false;
            percent = (int)(fuel * 100L / capacity);
        }
        else percent = 100 - readiness;
        var scaled = Scale(percent);
        // Grows upward from y 206; a full 56 reaches y 94.
        var y = (short)(206 - (2 * scaled));
        gauge = new(12, 206, 12, y, 20, 206, 20, y, scaled, ClutCommand);
        return true;
    }

    private static int Scale(int percent)
    {
        var value = percent * 5600;
        // Percent 100 gives 560000, and the multiply-and-shift yields 56; subtracting value>>31
        // adds 1 for negative values so they round toward zero.
        return (int)((value * 1759218605L) >> 44) - (value >> 31);
    }

    public static bool AppendTimeLabel(Span<PartyWindowSprite> output, ref int count,
        ReadOnlySpan<int> offsets, int layout, int slot)
    {
        if (offsets.Length != LayoutOffsets || (uint)layout > 2 || (uint)slot > 2
            || output.Length - count < TimeLabelGlyphs) return false;
        var x = offsets[(layout * 3) + slot] + (96 * slot);
        output[count++] = new(143, (short)(x + 68), 31, 4096, false);
        output[count++] = new(82, (short)(x + 72), 28, 2048, false);
        output[count++] = new(83, (short)(x + 72), 28, 2048, true);
        return true;
    }

    public static bool AppendDividers(Span<PartyWindowLine> output, ref int count,
        ReadOnlySpan<int> rows, int total, int remaining)
    {
        if (rows.Length != DividerRows || total is < 1 or > 7 || remaining < 0 || remaining > total) return false;
        // With total 3, remaining 3 or 2 both give 2 lines, so i stays below 6, inside its row
        // group.
        var dividers = remaining == total ? remaining - 1 : remaining;
        if (output.Length - count < dividers) return false;
        // Only the low byte of each entry offsets y from 94.
        for (var i = 0; i < dividers; i++) output[count++] = new(12, 18, 94 + (rows[(total * Dividers) + i] & 255));
        return true;
    }
}
