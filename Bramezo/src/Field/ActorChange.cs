namespace Bramezo.Field;

public enum ActorChange
{
    /// <summary>
    /// Order matches the sub-opcode numbers, Direction 0 through SpriteLook 9; do not reorder.
    /// </summary>
    Direction,
    Forward,
    AnimationSpeed,
    Rotation,
    Animation,
    WalkAnimation,
    Bounds,
    Scale,
    RigRecord,
    /// <summary>Sub-opcode 9: re-resolve the actor's sprite frame set and
    /// sprite opcode value from the sprite index.</summary>
    SpriteLook
}
