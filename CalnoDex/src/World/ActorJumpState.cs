using System;

namespace CalnoDex.World;

/// <summary>
/// How far off the floor an actor is standing during a jump.
/// </summary>
/// <remarks>
/// Height is a function of the elapsed tick, not an integration; <see cref="Advance"/> carries no state
/// across ticks beyond <see cref="Elapsed"/>.
/// </remarks>
public struct ActorJumpState
{
    public bool Active;
    public string Animation;
    /// <summary>This actor's own clock rate; null to use the rate passed in.</summary>
    public double? Hz;
    /// <summary>Animation ticks since this jump began.</summary>
    public double Elapsed;
    /// <summary>Height baseline: the floor this actor stood on when its jump began.</summary>
    public double Origin;
    /// <summary>The tick at which the leap leaves the ground.</summary>
    public double TakeoffTicks;
    /// <summary>Rise per tick once airborne.</summary>
    public double VelocityPerTick;
    /// <summary>Fall per tick per tick once airborne.</summary>
    public double GravityPerTick;

    /// <summary>
    /// Advance this jump by <paramref name="seconds"/>, at <see cref="Hz"/> if set and at
    /// <paramref name="defaultHz"/> otherwise, and return the resulting height.
    /// </summary>
    public float Advance(double seconds, double defaultHz)
    {
        // Hz, when set, replaces defaultHz rather than scaling it.
        Elapsed += seconds * Hz.GetValueOrDefault(defaultHz);
        // Before TakeoffTicks, height stays at Origin.
        var rise = Math.Max(0.0, Elapsed - TakeoffTicks);
        // Gravity accumulates per whole tick: rise 3, velocity 4, gravity 2 gives Origin + 12 - 6.
        // Nothing stops the height from falling below Origin.
        return (float)(Origin + (rise * VelocityPerTick) - (0.5 * GravityPerTick * rise * (rise - 1)));
    }
}
