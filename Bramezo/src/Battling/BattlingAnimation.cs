namespace Bramezo.Battling;

/// <summary>The animation space at <c>0x801EF40E</c>, and the move numbers the
/// entity describes.</summary>
public static class BattlingAnimation
{
    public const byte Stand = 0;
    public const byte Move = 1;
    public const byte Air = 2;
    public const byte ShotGround = 3;
    public const byte ShotAir = 4;
    public const byte FlinchLow = 5;
    public const byte FlinchHigh = 6;
    public const byte FlinchRepeat = 7;
    public const byte KnockDown = 8;
    public const byte Lying = 9;
    /// <summary>
    /// Values 10, 11, 14 and 16 have no name here.
    /// </summary>
    public const byte GetUp = 12;
    public const byte KnockOut = 13;
    public const byte QuickStep = 15;
    public const byte Guard = 17;
    /// <summary>
    /// FirstAttack is the highest named catalogue number; 255 stays reserved for Restart.
    /// </summary>
    public const byte FirstAttack = 18;

    /// <summary>Restart cue value; not a catalogue animation.</summary>
    public const byte Restart = 255;
}
