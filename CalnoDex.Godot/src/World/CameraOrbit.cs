namespace CalnoDex.World;

/// <summary>
/// The staged eye measured around the staged target: yaw in radians within [0, τ), pitch in
/// degrees, and the distance between the two.
/// </summary>
public readonly record struct CameraOrbit(float Yaw, float Pitch, float Distance);
