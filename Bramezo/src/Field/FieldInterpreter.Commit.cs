namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    /// <summary>
    /// Commits an actor's step through the host: the position moves by the velocity the walk pass
    /// left, and the model follows. Y grows downward, so the feet are held at or above the height
    /// cap; a stick count above zero, given while the actor stands on a carrier, sets the feet on
    /// the cap. JumpLanded resolves the landing afterwards.
    /// </summary>
    private void Commit(int index, int cap, int sticks = 0)
    {
        FieldActor actor = Host.Actor(index);
        Fixed3 velocity = actor.Velocity;
        int? elevation = null;
        // An uncapped commit passes int.MaxValue, which no 16-bit height exceeds.
        if (sticks > 0)
            elevation = cap;
        else if (Host.TryActorPosition(index, out Fixed3 position) && (position.Y + velocity.Y) >> 16 > cap)
            elevation = cap;
        Host.CommitActor(index, velocity, elevation);
        if (Host.TryActorPosition(index, out Fixed3 moved))
            actor.ModelPosition = moved;
    }
}
