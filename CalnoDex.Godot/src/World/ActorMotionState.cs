using Godot;

namespace CalnoDex.World;

/// <summary>
/// An actor's integrated motion: velocity and acceleration (and their angular counterparts),
/// the destination it was aimed at, whether velocity is in the actor's own frame (turned by its
/// heading plus HeadingOffset), the integration scheme, and an optional polar placement around
/// the destination. The state is preallocated per actor and reused.
/// </summary>
public sealed class ActorMotionState
{
    public Vector3 Velocity;
    public Vector3 Acceleration;
    public Vector3 AngularVelocity;
    public Vector3 AngularAcceleration;
    public Vector3? Destination;
    public bool Local;
    public float HeadingOffset;
    public MotionIntegration Integration = MotionIntegration.SemiImplicit;
    public ActorPolarPlacement? Polar;

    /// <summary>Returns the state to rest, as a new motion entry starts.</summary>
    public void Reset()
    {
        Velocity = Acceleration = AngularVelocity = AngularAcceleration = Vector3.Zero;
        Destination = null;
        Local = false;
        HeadingOffset = 0f;
        Integration = MotionIntegration.SemiImplicit;
        Polar = null;
    }
}
