namespace Bramezo.Battling;

/// <summary>
/// The opponent's block at the second fighter's 35F4 — PROMA 349674..
/// 349941: the variables of the control rewrite, the projectile scan and
/// the opponent's states, laid out in the block's own terms.
/// </summary>
public sealed class BattlingOpponentState
{
    /// <summary>Bit 8 of the flags word.</summary>
    public const uint TraitShortRecovery = 1 << 8;

    /// <summary>Bit 9: a down rival draws a fire from the attack burst.</summary>
    public const uint TraitFireOnDown = 1 << 9;

    /// <summary>Bit a: the back-off and advance timers draw from 40 and
    /// 120 instead of 60 and 100.</summary>
    public const uint TraitQuickTimers = 1 << 10;

    /// <summary>Bit b: the attack burst holds its fire on a down rival.</summary>
    public const uint TraitNoFireOnDown = 1 << 11;

    /// <summary>Bit c: the side a dodge steers to, and the idle state's
    /// choice of closing in at short range.</summary>
    public const uint TraitSideA = 1 << 12;

    /// <summary>Bit d, the practice battle's stance: the installed routine
    /// keeps its guard while it is set.</summary>
    public const uint PracticeGuard = 1 << 13;

    /// <summary>The machine's operator calibration.</summary>
    public readonly BattlingComputer Computer;

    /// <summary>The fighter the machine is installed on.</summary>
    public BattlingFighter Fighter;

    /// <summary>The state's only deadline. A signed word decremented once
    /// per machine round (PROMA 349674).</summary>
    public short Timer;

    /// <summary>Set to 16 at installation (349676).</summary>
    public byte InitSixteen;

    /// <summary>Set to 10 at installation (349677).</summary>
    public byte InitTen;

    /// <summary>
    /// Step dispatches 0 to Idle, 1 to Close, 2 to BackOff and 3 to Advance. Any other value runs
    /// no state routine, but the control rewrite is still applied.
    /// </summary>
    public byte State;

    /// <summary>The states' burst counter (349681).</summary>
    public byte Count;

    /// <summary>The control rewrite's angle output (349850).</summary>
    public short Angle;

    /// <summary>The control rewrite's magnitude output (349854): the cap
    /// the stick magnitude ramps up to.</summary>
    public short Magnitude;

    /// <summary>The boost hold flag (349918): nonzero asks the fighter's
    /// boost control for the hold.</summary>
    public byte Hold;

    /// <summary>The machine's operator-tunable difficulty (349921).</summary>
    public byte Level;

    /// <summary>The weighting characteristics, copied from the gear file
    /// at installation (349927, 349929, 349933): thresholds against the
    /// match's random byte.</summary>
    public int WeightA;

    /// <summary>
    /// B and C are read like A, as thresholds against a byte draw of 0..255. A weight of 0 never
    /// passes, and 255 passes 255 draws in 256.
    /// </summary>
    public int WeightB;
    public int WeightC;

    /// <summary>349904: the gear file's first move damage, used as
    /// characteristic D.</summary>
    public int WeightD;

    /// <summary>The idle state's phase counter (349905).</summary>
    public int Phase;

    /// <summary>Four thousand and ninety-six minus this fighter's per-shot
    /// heat — the level this fighter's heat must stay below (349908).</summary>
    public int GaugeLimit;

    /// <summary>The withdrawal threshold in fixed-point units (349912).</summary>
    public int FarDistance;

    /// <summary>The packed decision flags and the dodge count (349914).</summary>
    public uint Flags;

    /// <summary>The count of this fighter's hits suffered at the last
    /// decision roll (349930).</summary>
    public short HitSnap;

    /// <summary>
    /// Fighter stays unset until Init assigns it, and Block rejects a null or different fighter.
    /// </summary>
    public BattlingOpponentState(BattlingComputer computer)
    {
        Computer = computer ?? throw new ArgumentNullException(nameof(computer));
    }

    /// <summary>The dodge count, bits 16..23 of the flags word.</summary>
    public byte Dodges
    {
        // The setter keeps the low byte (Reroll's draw) and bits 8..13 (the traits), replacing
        // only bits 16..23.
        get => (byte)(Flags >> 16);
        set => Flags = (Flags & 0xFF00_FFFF) | ((uint)value << 16);
    }
}
