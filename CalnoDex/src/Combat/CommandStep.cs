/*
 * A command with an optional world predicate, null by default.
 */
namespace CalnoDex.Combat;

public readonly record struct CommandStep<TWorld, TCommand>(
    TCommand Command,
    Predicate<TWorld>? When = null) where TWorld : class where TCommand : struct;
