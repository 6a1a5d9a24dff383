using Godot;

namespace CalnoDex.World;

/// <summary>
/// A change to an actor's motion. Null components keep the previous values. Velocity and
/// acceleration components replace, the deltas add, VelocityScale scales and VelocityRotation
/// (Euler, YXZ) turns the velocity. A destination (a point, or an actor's position, with an
/// optional height, offset and capture rounding) sets a velocity that reaches it in Ticks ticks,
/// unless the motion is captured or ballistic. SpeedTowardDestination, the steering limit and the
/// ballistic solution then reshape the velocity.
/// </summary>
public sealed class ActorMotionUpdate
{
    public int Ticks { get; init; } = 1;
    public (float? X, float? Y, float? Z) Velocity { get; init; }
    public (float? X, float? Y, float? Z) Acceleration { get; init; }
    public (float? X, float? Y, float? Z) AngularVelocity { get; init; }
    public (float? X, float? Y, float? Z) AngularAcceleration { get; init; }
    public (float? X, float? Y, float? Z) VelocityDelta { get; init; }
    public (float? X, float? Y, float? Z) AccelerationDelta { get; init; }
    public float? VelocityScale { get; init; }
    public Vector3? VelocityRotation { get; init; }
    /// <summary>Copies velocity, frame and heading offset from another actor's motion.</summary>
    public string? VelocityFromActor { get; init; }
    public bool? Local { get; init; }
    public float? HeadingOffset { get; init; }
    public MotionIntegration? Integration { get; init; }

    public Vector3? Destination { get; init; }
    public string? DestinationFromActor { get; init; }
    public float? DestinationY { get; init; }
    public Vector3? DestinationOffset { get; init; }
    /// <summary>Negates the offset's X while the actor's sprite is mirrored.</summary>
    public bool MirrorDestinationX { get; init; }
    /// <summary>Keeps the destination (rounded to PositionQuantum) without aiming the velocity at it.</summary>
    public bool CaptureDestination { get; init; }
    public float PositionQuantum { get; init; }

    public float? SpeedTowardDestination { get; init; }
    public float? SteeringRadians { get; init; }
    public float SteeringVelocityQuantum { get; init; }
    public float SteeringAngleQuantum { get; init; }

    public bool Ballistic { get; init; }
    public float? BallisticSpeed { get; init; }
    /// <summary>Lifts a ballistic destination onto the first walk layer's surface.</summary>
    public bool GroundDestination { get; init; }
    /// <summary>Applies the first vertical step of a ballistic flight at once.</summary>
    public bool InitialVerticalStep { get; init; }
}
