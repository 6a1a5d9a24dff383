/*
 * Draws up to four triangle arrows whose shade pulses while enabled. Each Link call steps Pulse by
 * 4, turning at 64 and 252, and adds one triangle packet per shown direction to the order-table
 * entry.
 */
using Bramezo.Menu;

namespace Bramezo.Combat;

/// <summary>Four red arrows, pulsing at -4 down to 64 then +4 back up to 252.</summary>
public sealed class BattleHudArrows
{
    private static readonly (int X, int Y)[][] Corners =
    [
        [(192, 112), (176, 120), (176, 104)],
        [(160, 144), (152, 128), (168, 128)],
        [(128, 112), (144, 104), (144, 120)],
        [(160, 80), (152, 96), (168, 96)],
    ];

    public bool Enabled { get; private set; }
    public bool[] Shown { get; } = new bool[4];
    public int Pulse { get; private set; } = 255;
    public bool Falling { get; private set; } = true;
    public int Buffer { get; private set; }

    public void Build(int buffer) { Pulse = 255; Falling = true; Buffer = buffer & 255; Enabled = true; }
    public void Enable(bool enabled) => Enabled = enabled;
    /// <summary>
    /// Casting to uint makes negative directions fail the range check too.
    /// </summary>
    public void Show(int direction, bool shown) { if ((uint)direction > 3) throw new ArgumentOutOfRangeException(nameof(direction)); Shown[direction] = shown; }

    public void Link(MenuOrderTable table, int entry)
    {
        if (!Enabled) return;
        // Pulse only moves while enabled, once per Link call.
        if (Falling) { Pulse -= 4; if (Pulse < 64) { Falling = false; Pulse = 64; } }
        else { Pulse += 4; if (Pulse >= 256) { Falling = true; Pulse = 252; } }
        for (int d = 0; d < 4; d++)
            if (Shown[d])
            {
                var c = Corners[d];
                // The packet alternates colour words and packed corners: the first corner's colour
                // carries Pulse in its low byte, and the other two carry 64.
                table.Add(entry, new([unchecked((uint)(0x30000000 | (Pulse & 255))), PsxMath.PackPoint(c[0].X, c[0].Y), 64, PsxMath.PackPoint(c[1].X, c[1].Y), 64, PsxMath.PackPoint(c[2].X, c[2].Y)]));
            }
    }
}
