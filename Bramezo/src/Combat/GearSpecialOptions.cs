namespace Bramezo.Combat;

/// <summary>One row shown by SLUS_008.67's Gear special-command list.</summary>
public readonly record struct GearSpecialOption(int Option, int Record, int Animation,
    int Descriptor, int Cost, int Disable, bool Installed);

/// <summary>Gear special list rules from FUN_800322b8, FUN_800217d0,
/// FUN_80021740, and SLUS dispatch 8005fe94.</summary>
public static class GearSpecialOptions
{
    /// <summary>
    /// Count also bounds the option range in Learned and the cursor range in Move.
    /// </summary>
    public const int Count = 4;        // [01,02,03,1c]; always drawn as four rows.
    public const int CursorX = 140;    // DAT_800ebeec
    public const int CursorY = 88;     // DAT_800ebec0 + 16 * option.
    public const int RowHeight = 16;   // FUN_80020454 original glyph indexes.
    public const int FirstRecord = 0x25; // DefaultSpecial.DAT record 00 is message 0x1f.
    public const int RefusedSound = 0x4f;
    public const int StateBase = 0x10; // Session 80ed0450, gear-state page's SCUS command.

    /// <summary>FUN_800322b8's master bit; unsigned so DAT_800ebecb's option 03
    /// is not confused with the sign bit of DAT_800ebeca.</summary>
    public static bool Learned(int word, int option)
        => option is >= 0 and < Count && (word & (0x8000 >> option)) != 0;

    /// <summary>
    /// Any bit shared by commands and disable hides the row, even when it is learned.
    /// </summary>
    public static bool Listed(int learned, int commands, int disable, int option)
        => Learned(learned, option) && (commands & disable) == 0;

    /// <summary>DAT_800217d0 and SLUS dispatch 8005ff50 name different guard
    /// instructions, but they are the same 65535-fuel comparison.</summary>
    public static bool Accepts(long fuel, int cost, bool listed)
        => listed && (ushort)fuel >= (ushort)cost;

    /// <summary>FUN_80021740's selected-row guard; codes are SCUS's 1/3 Down/Up.</summary>
    public static int Move(int cursor, int code) => code switch
    {
        3 => System.Math.Max(0, cursor - 1),
        1 => System.Math.Min(Count - 1, cursor + 1),
        _ => cursor,
    };

    /// <summary>SCUS 8005ffbc writes DefaultSpecial.DAT record `0x25|row`, where
    /// row is `4 * gear + option`.</summary>
    public static int Entry(int gear, int option) => gear * Count + option & 0xff;

    /// <summary>SCUS 8005fcb8/c1a8/c84c install FG10,G7c8,FG10's mask in that
    /// order, then 8005eba0 computes `(maxHp / 10) * mask * 2 / 9 / 10 * 10`.
    /// An empty mask or gear 0x12 keeps the stored cost.</summary>
    public static int FrameRepairCost(long maxHp, int specialOptions, int gear, int stored)
    {
        // A zero mask or gear 0x12 returns stored unchanged.
        if ((specialOptions & 0xff) == 0 || (gear & 0xff) == 0x12) return stored;
        // Example with maxHp 1000 and mask 3: 100 * 3 * 2 = 600, then / 9 = 66, then / 10 * 10
        // gives 60.
        return (int)(((uint)((int)((uint)maxHp / 10) * (specialOptions & 0xff) * 2) / 9 & 0xffff) / 10) * 10 & 0xffff;
    }

    /// <summary>Cost's pre-rounding term for SCUS's 10-unit recovery test.</summary>
    public static uint FrameRepairAmount(int specialOptions, long maxHp)
        => (uint)((specialOptions & 0xff) * (int)(uint)maxHp) / 10u;
}
