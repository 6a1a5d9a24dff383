namespace Bramezo.Battling;

/// <summary>The persistent fighter flag word at <c>+0x02</c>
/// (<c>docs/battle-runtime.md</c> section 1).</summary>
[System.Flags]
public enum BattlingFighterFlags : uint
{
    None = 0,
    Reaim = 1 << 0,
    GuardRequested = 1 << 1,
    Guarding = 1 << 2,
    /// <summary>Three bits: guard block count 0-7.</summary>
    GuardCountMask = 0b111 << 3,
    /// <summary>Selected by the race packet word at <c>+0x20</c> (0 = player).</summary>
    Computer = 1 << 6,
    /// <summary>
    /// Bits 7, 9, 13 and 14 have no name here.
    /// </summary>
    StickHeld = 1 << 8,
    LeaveAnimation = 1 << 10,
    AnimationFinished = 1 << 11,
    AnimationRestart = 1 << 12,
    BoostRequested = 1 << 15,
    BoostedBefore = 1 << 16,
    ControlSide = 1 << 17,
    OnGround = 1 << 18,
    Skid = 1 << 19,
    /// <summary>Three bits: flinch height.</summary>
    FlinchMask = 0b111 << 20,
    /// <summary>
    /// FlinchRest sets both of these bits, so HasFlag(FlinchHigh) is also true for it; compare
    /// (flags &amp; FlinchMask) instead.
    /// </summary>
    FlinchHigh = 1 << 20,
    FlinchLow = 1 << 21,
    FlinchRest = (1 << 20) | (1 << 21),
    /// <summary>
    /// Bit 22 is FlinchMask's third bit and has no named value.
    /// </summary>
    KnockedOut = 1 << 23,
    StepLatch = 1 << 24,
    ShortBlend = 1 << 25,
    VolumeOpen = 1 << 26,
    PlayerTwo = 1 << 27,
    AnimationChained = 1 << 28,
    /// <summary>Two bits latched from the move catalogue each animation start
    /// (<c>ghidra/out/battle/FUN_80024B00.c:482-509</c>).</summary>
    SurfaceMask = 0b11 << 29,
}
