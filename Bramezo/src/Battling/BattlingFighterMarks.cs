namespace Bramezo.Battling;

/// <summary>Byte flags at <c>+0x1B</c>.</summary>
[System.Flags]
public enum BattlingFighterMarks : uint
{
    None = 0,

    /// <summary>Two bits: trail owner (0 none, 1 player one, 2 player two).</summary>
    TrailMask = 0b11,

    /// <summary>Loop state 1 in <see cref="TrailMask"/>: moving.</summary>
    Current = 1,

    /// <summary>Loop state 2 in <see cref="TrailMask"/>: moving under boost.</summary>
    Boosted = 2,

    /// <summary>Two bits: shifted trail owner of the previous frame.</summary>
    PreviousTrailMask = 0b11 << 2,

    /// <summary>
    /// Bits 0-3 hold the two trail-owner fields, so single flags start at bit 4.
    /// </summary>
    TouchedDown = 1 << 4,
    GuardedHit = 1 << 5,
    BoostRefused = 1 << 6,
    /// <summary>Cleared with the fighter's reset and set by nothing that is known.</summary>
    LoadReady = 1 << 7,
    /// <summary>Cleared with the fighter's reset like LoadReady; it lies above the byte, which
    /// has no bit left.</summary>
    ExtraJumps = 1 << 8,
}
