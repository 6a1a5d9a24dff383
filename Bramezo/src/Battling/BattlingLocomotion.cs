namespace Bramezo.Battling;

/// <summary>The locomotion categories compared against the move
/// catalogue.</summary>
public static class BattlingLocomotion
{
    /// <summary>
    /// Values 0 and 3 have no name; 0 is the default byte.
    /// </summary>
    public const byte Moving = 1;
    public const byte Airborne = 2;
    public const byte Down = 4;
    public const byte KnockedOut = 5;
}
