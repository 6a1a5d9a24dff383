/*
 * Defines immutable command records that each name an actor and carry the values for placing,
 * facing, turning, gliding or walking it; every one derives from FieldCommand through
 * ActorCommand.
 */
namespace CalnoDex.World
{
    using System.Numerics;

    public abstract record ActorCommand(
        string Actor)
        : FieldCommand
    {
        /// <summary>
        /// Each override returns its own record type through an empty with-expression, a
        /// member-wise copy; every member here is a value type or a string.
        /// </summary>
        public abstract ActorCommand Copy();
    }

    public sealed record ActorPlace(
        string Actor,
        Vector3 Position)
        : ActorCommand(Actor)
    {
        public override ActorPlace Copy() => this with { };
    }

    public sealed record ActorFace(
        string Actor,
        float Heading)
        : ActorCommand(Actor)
    {
        public override ActorFace Copy() => this with { };
    }

    /// <summary>
    /// Frames is nullable, unlike FramesPerTurn, so a turn may leave it unset.
    /// </summary>
    public sealed record ActorTurn(
        string Actor,
        float Heading,
        int Direction,
        float? Frames,
        float FramesPerTurn)
        : ActorCommand(Actor)
    {
        public override ActorTurn Copy() => this with { };
    }

    public sealed record ActorGlide(
        string Actor,
        Vector3 Destination,
        bool Relative,
        float FramesPerUnit)
        : ActorCommand(Actor)
    {
        public override ActorGlide Copy() => this with { };
    }

    public sealed record ActorWalkTo(
        string Actor,
        Vector3 Destination,
        bool Relative,
        float? Heading,
        float FramesPerUnit,
        float FramesPerTurn)
        : ActorCommand(Actor)
    {
        public override ActorWalkTo Copy() => this with { };
    }
}
