using Godot;

namespace CalnoDex.World;

/// <summary>
/// Places an actor around its motion destination by longitude, latitude and radius in source
/// units; longitude goes to X, latitude to Y and radius to Z, each scaled by AxisScale.
/// </summary>
public readonly record struct ActorPolarPlacement(double Longitude, double Latitude, double Radius, Vector3 AxisScale)
{
    public bool IsValid => double.IsFinite(Longitude) && double.IsFinite(Latitude) && double.IsFinite(Radius)
        && AxisScale.IsFinite();

    /// <summary>The offset in source units, as (longitude, latitude, radius).</summary>
    public (double Longitude, double Latitude, double Radius) SourceOffset() => (Longitude, Latitude, Radius);
}
