namespace CalnoDex.Combat;

public sealed partial class CommandExecutor<TWorld, TCommand>
{
    /// <summary>
    /// Storage for child commands: a child is passed by reference, so a caller that builds one in
    /// pieces reserves its slot here. Slots are reused in turn; one sequence never holds more
    /// than <see cref="MaximumSteps"/> of them at once.
    /// </summary>
    private readonly TCommand[] _reserved = new TCommand[MaximumSteps];
    private int _reservedNext;

    /// <summary>A cleared command slot for a child command built in place.</summary>
    public ref TCommand Reserve()
    {
        ref TCommand slot = ref _reserved[_reservedNext];
        _reservedNext = (_reservedNext + 1) % MaximumSteps;
        slot = default;
        return ref slot;
    }

    /// <summary>
    /// Executes a list of steps as one sequence, without staging: each step whose predicate holds
    /// (or that has none) runs in order under one shared step budget, and the first failure ends
    /// the sequence.
    /// </summary>
    public CommandResult ExecuteSteps(TWorld world, ReadOnlySpan<CommandStep<TWorld, TCommand>> steps)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (_executing) {
            return new CommandResult(false, "A combat command is already executing.");
        }
        _executing = true;
        _remaining = MaximumSteps;
        try {
            foreach (var step in steps) {
                if (step.When is { } when && !when(world)) {
                    continue;
                }
                // Every step runs as a child, costing one from the shared budget.
                var result = ExecuteChild(world, step.Command);
                if (!result.Succeeded) {
                    return result;
                }
            }
            return CommandResult.Success;
        } finally {
            _executing = false;
        }
    }
}
