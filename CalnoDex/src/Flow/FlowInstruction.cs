namespace CalnoDex.Flow;

/// <summary>One encoded instruction of a <see cref="FlowProgram{TWorld,TPresentation}"/>.</summary>
/// <remarks>
/// Jump, Wait and Meter carry their address, signal or cost in <see cref="Argument"/>. A Branch
/// skips to <see cref="Argument"/> when its condition does not hold.
/// </remarks>
public readonly struct FlowInstruction<TWorld, TPresentation>
    where TWorld : class
    where TPresentation : struct
{
    public FlowOperation Operation { get; }
    public int Argument { get; }
    public Action<TWorld>? Effect { get; }
    public Predicate<TWorld>? Condition { get; }
    public Func<TWorld, long>? Delay { get; }
    /// <summary>Whether a Delay follows its owner's pause.</summary>
    public bool PauseWithOwner { get; }
    public FlowPresentationBatch<TWorld, TPresentation>? Batch { get; }
    public FlowEndReason? EndReason { get; }

    public FlowInstruction(FlowOperation operation, int argument)
    {
        Operation = operation;
        Argument = argument;
    }

    public FlowInstruction(Predicate<TWorld> condition, int targetAddress)
    {
        Operation = FlowOperation.Branch;
        Condition = condition;
        Argument = targetAddress;
    }

    public FlowInstruction(Action<TWorld> effect)
    {
        Operation = FlowOperation.Effect;
        Effect = effect;
    }

    public FlowInstruction(FlowOperation operation, Func<TWorld, long> delay, bool pauseWithOwner)
    {
        Operation = operation;
        Delay = delay;
        PauseWithOwner = pauseWithOwner;
    }

    public FlowInstruction(FlowPresentationBatch<TWorld, TPresentation> batch)
    {
        Operation = FlowOperation.PresentBatch;
        Batch = batch;
    }

    public FlowInstruction(FlowEndReason reason)
    {
        Operation = FlowOperation.End;
        EndReason = reason;
    }
}

/// <summary>One command of a presentation batch: a presented payload, or a source-clock delay.</summary>
public readonly struct FlowPresentationBinding<TWorld, TPresentation>
    where TWorld : class
    where TPresentation : struct
{
    public Func<TWorld, TPresentation>? Present { get; }
    /// <summary>Whether the command owns a receipt that the walk waits on.</summary>
    public bool Awaits { get; }
    public Func<TWorld, long>? Delay { get; }
    public FlowDelayClock Clock { get; }
    public bool PauseWithOwner => Clock == FlowDelayClock.Owner;

    public FlowPresentationBinding(Func<TWorld, TPresentation> present, bool awaits)
    {
        Present = present;
        Awaits = awaits;
    }

    /// <summary>A delay is always awaited.</summary>
    public FlowPresentationBinding(Func<TWorld, long> delay, FlowDelayClock clock)
    {
        Delay = delay;
        Clock = clock;
        Awaits = true;
    }
}

/// <summary>Commands presented together by one instruction.</summary>
public sealed class FlowPresentationBatch<TWorld, TPresentation>(FlowPresentationBinding<TWorld, TPresentation>[] commands)
    where TWorld : class
    where TPresentation : struct
{
    public ReadOnlySpan<FlowPresentationBinding<TWorld, TPresentation>> Commands => commands;
    public int Count => commands.Length;
}

/// <summary>A probe that preempts the walk: when it holds, its effects run and the walk moves to Target.</summary>
public sealed record FlowInterrupt<TWorld>(Predicate<TWorld> Condition, Action<TWorld>? Effect, int Target)
    where TWorld : class;

/// <summary>How many instructions a group of events may run: per tick, and at most in all.</summary>
public readonly record struct FlowInstructionBudget(int Group, int PerTick, int Maximum);

/// <summary>The authored name of an event's ending.</summary>
public readonly record struct FlowEndReason(string Name);

/// <summary>A condition that ends a running event with its reason.</summary>
public readonly record struct FlowEndCondition<TWorld>(Predicate<TWorld> When, FlowEndReason Reason)
    where TWorld : class;

/// <summary>The authored cold-start, repeat, pause and stop decisions of an event.</summary>
public sealed class FlowLifecycle<TWorld>
    where TWorld : class
{
    public bool AutoStart { get; init; }
    public bool Repeatable { get; init; }
    /// <summary>Null when the event is always eligible.</summary>
    public Predicate<TWorld>? Eligible { get; init; }
    public Predicate<TWorld>? Sustain { get; init; }
    public Predicate<TWorld>? Paused { get; init; }
    public Action<TWorld>? Enter { get; init; }
    public Action<TWorld, FlowEndReason>? End { get; init; }
    public FlowEndCondition<TWorld>[] EndWhen { get; init; } = [];
}
