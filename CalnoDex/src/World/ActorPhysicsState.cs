using System.Numerics;

namespace CalnoDex.World;

/// <summary>
/// The physics subsystem's per-actor state.
/// </summary>
public class ActorPhysicsState
{
    /// <summary>
    /// This is a field, not a property, so Jump.Advance updates the stored Elapsed rather than a
    /// copy.
    /// </summary>
    public ActorJumpState Jump;

    public bool Elevation = true;
    public bool Walkmesh = true;
    public virtual bool? Collision { get; set; }
    public bool Ground;
    public virtual bool FollowPlayer { get; set; }
    public int FollowSpacing = 10;
    public virtual float? FixedFacing { get; set; }
    /// <summary>
    /// Both are always true here; subclasses may override them.
    /// </summary>
    public virtual bool SurfacePushed => true;
    public virtual bool SurfaceEnabled => true;
    /// <summary>
    /// The slot this actor's own walkmesh start is fetched under, null to fetch under the player's.
    /// </summary>
    public int? MovementClass;
    public float Restitution;
}
