using Godot;

namespace CalnoDex.World;

/// <summary>
/// A heading job: a timed turn from From to To over Ticks ticks from StartTick, or tracking a
/// point or actor (Target, empty for a point) at Rate, adjusted by the distance terms. Settled is
/// true once the heading no longer moves. The state is preallocated per actor and reused.
/// </summary>
public sealed class ActorHeadingState
{
    public bool Tracking;
    public bool Settled = true;
    public float From;
    public float To;
    public int StartTick;
    public int Ticks;

    /// <summary>The actor being tracked, or empty.</summary>
    public string Target = "";
    public Vector3 TargetPosition;
    public double Rate;
    public double DistanceRate;
    public double DistanceGrowth;
    public double DistanceBias;
    /// <summary>Added to the heading toward the target: π to face away.</summary>
    public float HeadingOffset;
    public float Distance;

    /// <summary>Starts a timed turn from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void Interpolate(float from, float to, int tick, int ticks)
    {
        Tracking = false;
        Target = "";
        From = from;
        To = to;
        StartTick = tick;
        Ticks = ticks;
        Settled = ticks <= 0 || from == to;
    }

    /// <summary>Starts tracking <paramref name="position"/> (or the actor <paramref name="target"/>).</summary>
    public void Track(string target, Vector3 position, double rate, double distanceRate,
        double distanceGrowth, double distanceBias, float headingOffset, float distance)
    {
        Tracking = true;
        Target = target;
        TargetPosition = position;
        Rate = rate;
        DistanceRate = distanceRate;
        DistanceGrowth = distanceGrowth;
        DistanceBias = distanceBias;
        HeadingOffset = headingOffset;
        Distance = distance;
        Settled = false;
    }
}
