/*
 * Keeps two per-Gear byte values from the kernel's 20 equipment records in process-wide tables
 * that are set once. The first registration wins, and any later one must match it exactly. The
 * lookups return a fallback before registration or for ids outside 0-19.
 */
namespace Bramezo;

/// <summary>The two Gear values in the disc kernel's equipment records.</summary>
public static class GearKernelRecords
{
    public const int Gears = 20, Records = 0x978, RecordSize = 0xa4;
    private static readonly object Lock = new();
    private static int[]? _attribute74, _secondGun;

    /// <summary>Registers the disc kernel's Gear-record values.</summary>
    public static void Register(ReadOnlySpan<byte> kernel)
    {
        // end is 0x978 + 20 * 0xa4 = 0x1648, so the kernel needs at least 5704 bytes.
        const int end = Records + Gears * RecordSize;
        if (kernel.Length < end) throw new ArgumentException("The kernel block is shorter than its Gear records.");
        var attribute74 = new int[Gears];
        var secondGun = new int[Gears];
        for (int g = 0; g < Gears; g++)
        {
            // Each value is one byte, 0-255; Gear 2 reads kernel[0x978 + 0x148 + 0x74] =
            // kernel[0xb34].
            attribute74[g] = kernel[Records + g * RecordSize + 0x74];
            secondGun[g] = kernel[Records + g * RecordSize + 0x0f];
        }
        Register(attribute74, secondGun);
    }

    /// <summary>Registers the known Gear +0x74 and +0x0f values.</summary>
    public static void Register(int[] attribute74, int[] secondGun)
    {
        if (attribute74.Length != Gears || secondGun.Length != Gears)
            throw new ArgumentException("A kernel Gear source names the wrong number of Gears.");
        // The lock makes the first-wins store and the agreement check one step for concurrent
        // callers; the caller's arrays are kept as given.
        lock (Lock)
        {
            if (_attribute74 == null)
            {
                _attribute74 = attribute74;
                _secondGun = secondGun;
                return;
            }
            for (int g = 0; g < Gears; g++)
            {
                // Repeating identical values does nothing, and any mismatch throws while the first
                // values stay.
                if (_attribute74[g] != attribute74[g] || _secondGun![g] != secondGun[g])
                    throw new ArgumentException($"Two kernel sources disagree on Gear {g}'s +0xf/+0x74.");
            }
        }
    }

    /// <summary>
    /// The uint cast pushes negative ids past Gears, so -1 and 20 both return absent.
    /// </summary>
    private static int Read(int[]? table, int id, int absent) =>
        table == null || (uint)id >= Gears ? absent : table[id];
    public static int Attribute74(int id, int absent = -1) => Read(_attribute74, id, absent);
    public static int SecondGun(int id, int absent = -1) => Read(_secondGun, id, absent);
}
