namespace Bramezo.Battling;

/// <summary>The persistent fighter flag word at <c>+0x02</c>.</summary>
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
    /// <summary>Cleared with the fighter's reset and set by nothing that is known.</summary>
    Moving = 1 << 7,
    StickHeld = 1 << 8,
    Injured = 1 << 9,
    LeaveAnimation = 1 << 10,
    AnimationFinished = 1 << 11,
    AnimationRestart = 1 << 12,
    /// <summary>Cleared with the fighter's reset and set by nothing that is known.</summary>
    RestitutionX = 1 << 13,
    RestitutionY = 1 << 14,
    BoostRequested = 1 << 15,
    /// <summary>
    /// The hurt bit of the replay record's word: RecordFlags stores flag value 0x8000 as record
    /// bit 0x2000, and RestoreFlags brings it back under this name.
    /// </summary>
    Hurt = 1 << 15,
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
    /// FlinchMask's third bit; nothing sets it on its own, and the fighter's reset clears it.
    /// </summary>
    Airborne = 1 << 22,
    KnockedOut = 1 << 23,
    StepLatch = 1 << 24,
    ShortBlend = 1 << 25,
    VolumeOpen = 1 << 26,
    PlayerTwo = 1 << 27,
    AnimationChained = 1 << 28,
    /// <summary>Two bits latched from the move catalogue each animation start
    /// (<c>FUN_80024B00</c>).</summary>
    SurfaceMask = 0b11 << 29,
    /// <summary>Surface code 1 in <see cref="SurfaceMask"/>.</summary>
    Surface1 = 1 << 29,
    /// <summary>Cleared for both fighters when a script begins.</summary>
    InputClearStrike = 1u << 31,
}
