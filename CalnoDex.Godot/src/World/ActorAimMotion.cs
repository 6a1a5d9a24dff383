namespace CalnoDex.World;

/// <summary>
/// How an aim turns: at once (the default), over Ticks ticks, or tracking the target at Rate
/// radians per tick, which DistanceRate, DistanceGrowth and DistanceBias adjust with the distance
/// to the target. Away turns the actor's back to the target.
/// </summary>
public readonly record struct ActorAimMotion(
    int Ticks = 0,
    double? Rate = null,
    double DistanceRate = 0.0,
    double DistanceGrowth = 0.0,
    double DistanceBias = 0.0,
    bool Away = false);
