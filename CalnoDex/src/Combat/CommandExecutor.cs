/*
 * Turns a JSON combat decision into a compiled delegate, and separately drives one staged command
 * at a time through caller-supplied rules. CompileSynchronous validates the document, gives each
 * node a label, and binds conditions and effects through the bindings object. It bounds node
 * visits per call. An executor instance moves a command through Stage, optional InterruptPending,
 * CommitPending, Execute and Finish. Its top-level and child executions share the _executing flag
 * and the _remaining budget.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;

using CalnoDex.Flow;

namespace CalnoDex.Combat;

/// <summary>Owns the staged command lifecycle over a caller-designated rule set.</summary>
/// <remarks>Each stage publishes a new serial. A pending command may be interrupted before it is
/// committed; commitment then resolves it as cancelled.</remarks>
public sealed partial class CommandExecutor<TWorld, TCommand>
    where TWorld : class
    where TCommand : struct
{
    /// <summary>The largest number of occurrences in one executed command sequence.</summary>
    public const int MaximumSteps = 256;

    /// <summary>Compiles a small, non-suspending combat decision whose effects remain portable data.
    /// The decision owns branch and effect order; the game creates strongly typed bind objects.</summary>
    public static Func<TWorld, CommandResult> CompileSynchronous(
        JsonElement source,
        IFlowBindings<TWorld, TCommand> bindings
    ) {
        ArgumentNullException.ThrowIfNull(bindings);
        // Compiling the expression tree needs runtime code generation, so platforms without it are
        // refused before any parsing.
        if (!RuntimeFeature.IsDynamicCodeSupported) {
            throw new PlatformNotSupportedException(
                "Compiled synchronous combat decisions require native dynamic-code support."
            );
        }
        // Unknown top-level keys are rejected up front; source, auto_start, repeatable and the
        // journal flags are accepted but not read here.
        foreach (var property in source.EnumerateObject()) {
            switch (property.Name) {
                case "id":
                case "entry":
                case "nodes":
                case "enter":
                case "when":
                case "on_end":
                case "source":
                case "auto_start":
                case "repeatable":
                case "journal_transitions":
                case "journal_lifecycle":
                    break;
                default:
                    throw new ArgumentException("Unsupported synchronous decision property: " + property.Name);
            }
        }

        // GetProperty throws when id, nodes or entry is absent, so those keys are required.
        var id = source.GetProperty("id").GetString();
        var nodes = source.GetProperty("nodes");
        // Every label exists before code is emitted, so edges may jump forward or backward; TryAdd
        // rejects a repeated node name.
        var labels = new Dictionary<string, LabelTarget>(StringComparer.Ordinal);
        foreach (var node in nodes.EnumerateObject()) {
            if (!labels.TryAdd(node.Name, Expression.Label(node.Name))) {
                throw new ArgumentException("A synchronous decision contains duplicate labels.");
            }
            foreach (var nodeProperty in node.Value.EnumerateObject()) {
                if (nodeProperty.Name != "transitions") {
                    throw new ArgumentException(
                        "Unsupported synchronous decision node property: " + nodeProperty.Name
                    );
                }
            }
        }
        var entry = source.GetProperty("entry").GetString();
        if (!labels.TryGetValue(entry, out var entryTarget)) {
            throw new ArgumentException("The synchronous decision entry is missing.");
        }

        var world = Expression.Parameter(typeof(TWorld), "world");
        // Block-scoped node-visit budget, so each delegate call counts from scratch.
        var remaining = Expression.Variable(typeof(int), "remaining");
        var complete = Expression.Label("complete");
        // Typed return label: early exits jump here with their CommandResult.
        var result = Expression.Label(typeof(CommandResult), "result");
        var body = new List<Expression>();
        var exhausted = new CommandResult(
            false,
            "Synchronous combat decision exceeded its execution budget: " + id
        );
        // The optional gate runs first; a false condition returns a failure before the budget is
        // set or any effect runs.
        if (source.TryGetProperty("when", out var condition)) {
            body.Add(
                Expression.IfThen(
                    Expression.Not(
                        Expression.Invoke(Expression.Constant(bindings.BindCondition(condition)), world)
                    ),
                    Expression.Return(
                        result,
                        Expression.Constant(new CommandResult(
                            false,
                            "Synchronous combat decision is not eligible: " + id
                        ))
                    )
                )
            );
        }
        body.Add(Expression.Assign(remaining, Expression.Constant(MaximumSteps)));

        // Enter effects run once, in array order, before the entry node.
        if (source.TryGetProperty("enter", out var enter)) {
            foreach (var effect in enter.EnumerateArray()) {
                body.Add(Expression.Invoke(
                    Expression.Constant(bindings.BindEffect(effect)),
                    world
                ));
            }
        }
        // Nodes are emitted in document order, so this jump is what makes the entry node the
        // start.
        body.Add(Expression.Goto(entryTarget));

        foreach (var node in nodes.EnumerateObject()) {
            body.Add(Expression.Label(labels[node.Name]));
            // PostDecrementAssign yields the old value: from 256, visits one to 256 see 256 down
            // to 1 and pass, and the 257th sees 0 and returns the exhausted result, ending loops
            // between nodes.
            body.Add(Expression.IfThen(
                Expression.LessThanOrEqual(Expression.PostDecrementAssign(remaining), Expression.Constant(0)),
                Expression.Return(result, Expression.Constant(exhausted))
            ));

            var value = node.Value;
            var transitions = value.GetProperty("transitions");
            // A node with no edges would leave control nowhere to go.
            if (transitions.GetArrayLength() == 0) {
                throw new ArgumentException("A synchronous combat decision cannot park or wait.");
            }
            // Edges are tried in array order and a taken edge jumps away, so the first match wins
            // and an edge without when makes later edges in that node unreachable.
            foreach (var transition in transitions.EnumerateArray()) {
                foreach (var transitionProperty in transition.EnumerateObject()) {
                    switch (transitionProperty.Name) {
                        case "automatic":
                        case "when":
                        case "effects":
                        case "to":
                        case "end":
                        case "source":
                            break;
                        default:
                            throw new ArgumentException(
                                "Unsupported synchronous decision edge property: " + transitionProperty.Name
                            );
                    }
                }

                // Every edge needs automatic set to true; GetBoolean throws when the value is not
                // a JSON boolean.
                if (
                    !transition.TryGetProperty("automatic", out var automatic)
                    || !automatic.GetBoolean()
                ) {
                    throw new ArgumentException("A synchronous combat decision cannot await an action.");
                }
                var hasDestination = transition.TryGetProperty("to", out var destination);
                var hasEnding = transition.TryGetProperty("end", out var ending);
                if (hasDestination == hasEnding) {
                    throw new ArgumentException(
                        "A synchronous decision edge requires exactly one destination or ending."
                    );
                }

                // Edge effects are emitted before the jump, so they run only when the edge is
                // taken.
                var edge = new List<Expression>();
                if (transition.TryGetProperty("effects", out var effects)) {
                    foreach (var effect in effects.EnumerateArray()) {
                        edge.Add(Expression.Invoke(
                            Expression.Constant(bindings.BindEffect(effect)),
                            world
                        ));
                    }
                }
                if (hasDestination) {
                    if (!labels.TryGetValue(destination.GetString(), out var target)) {
                        throw new ArgumentException("A synchronous decision targets a missing label.");
                    }
                    edge.Add(Expression.Goto(target));
                } else {
                    // The only accepted ending is the string complete.
                    if (
                        ending.ValueKind != JsonValueKind.String
                        || ending.GetString() != "complete"
                    ) {
                        throw new ArgumentException("Unsupported synchronous decision ending.");
                    }
                    // Skips the remaining node code and goes straight to the on_end effects.
                    edge.Add(Expression.Goto(complete));
                }

                var edgeBlock = Expression.Block(edge);
                body.Add(transition.TryGetProperty("when", out var whenCondition)
                    ? Expression.IfThen(
                        Expression.Invoke(Expression.Constant(bindings.BindCondition(whenCondition)), world),
                        edgeBlock
                    )
                    : edgeBlock
                );
            }

            // Reached only when no edge was taken; it also stops control falling into the next
            // node's label.
            body.Add(Expression.Return(
                result,
                Expression.Constant(new CommandResult(
                    false,
                    "No synchronous combat decision clause matched: " + id
                ))
            ));
        }

        body.Add(Expression.Label(complete));
        // On_end effects run only after a complete ending, not after failure returns.
        if (source.TryGetProperty("on_end", out var ending2)) {
            foreach (var effect in ending2.EnumerateArray()) {
                body.Add(Expression.Invoke(
                    Expression.Constant(bindings.BindEffect(effect)),
                    world
                ));
            }
        }
        // Placing the result label last makes Success the value when control falls through.
        body.Add(Expression.Label(result, Expression.Constant(CommandResult.Success)));

        var method = Expression.Lambda<Func<TWorld, CommandResult>>(
            Expression.Block([remaining], body),
            world
        );
        // Each call compiles a new delegate with the bound conditions and effects embedded as
        // constants.
        return method.Compile();
    }

    private readonly ICombatRules<TWorld, TCommand> _rules;
    private TCommand _command;
    /// <summary>
    /// True only while rules run inside ExecuteImmediate; selects ExecuteChild's path.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// Starts true so the first Stage is allowed; only Finish sets it again.
    /// </summary>
    private bool _finished = true;
    private bool _cancelled;
    /// <summary>
    /// Step budget shared by a top-level execution and all its children.
    /// </summary>
    private int _remaining;

    /// <summary>Initializes a command executor using the caller's rules.</summary>
    public CommandExecutor(ICombatRules<TWorld, TCommand> rules)
    {
        _rules = rules ?? throw new ArgumentNullException(nameof(rules));
    }

    /// <summary>Gets the current one-based command serial.</summary>
    public long Serial { get; private set; }

    /// <summary>Gets the current lifecycle phase.</summary>
    public CommandPhase Phase { get; private set; }

    /// <summary>Gets whether a command is staged and awaits presentation or interruption.</summary>
    public bool HasPending => Phase == CommandPhase.BeforeAction;

    /// <summary>Gets the failure detail for the last completed command.</summary>
    public string Error { get; private set; }

    /// <summary>Copies the command into the executor and returns its capture serial.</summary>
    public long Stage(in TCommand command)
    {
        // Staging needs no execution in progress and the previous command to have gone through
        // Finish.
        if (_executing || !_finished) {
            throw new InvalidOperationException("The current command has not finished.");
        }

        // Serials start at 1; checked arithmetic throws OverflowException instead of wrapping.
        Serial = checked(Serial + 1);
        _command = command;
        _cancelled = false;
        _finished = false;
        Error = null;
        Phase = CommandPhase.BeforeAction;
        return Serial;
    }

    /// <summary>Commits the pending command to execution.</summary>
    public void CommitPending()
    {
        if (Phase != CommandPhase.BeforeAction) {
            throw new InvalidOperationException("No command awaits commitment.");
        }
        // An interruption recorded while pending turns the commit into a cancellation.
        Phase = _cancelled ? CommandPhase.Cancelled : CommandPhase.Committed;
    }

    /// <summary>Interrupts the pending command before its action runs.</summary>
    public bool InterruptPending()
    {
        // Interruption succeeds once per staged command and only before commit.
        if (Phase != CommandPhase.BeforeAction || _cancelled) {
            return false;
        }
        _cancelled = true;
        return true;
    }

    /// <summary>Executes the committed command through the caller's rules.</summary>
    public CommandResult Execute(TWorld world)
    {
        // A cancelled command reports success without calling the rules.
        if (Phase == CommandPhase.Cancelled) {
            return CommandResult.Success;
        }
        // Other phases yield a failure result, not an exception, and keep their phase.
        if (Phase != CommandPhase.Committed) {
            return new CommandResult(false, "Combat execution requires a committed command.");
        }

        Phase = CommandPhase.Executing;
        try {
            // ExecuteImmediate adds the null check, reentrancy guard and a fresh budget.
            var result = ExecuteImmediate(world, in _command);
            Error = result.Error;
            Phase = result.Succeeded ? CommandPhase.Executed : CommandPhase.Failed;
            return result;
        } catch {
            Phase = CommandPhase.Failed;
            throw;
        }
    }

    /// <summary>Executes a command synchronously from within another executable action.</summary>
    /// <remarks>The child shares the parent's bounded step allocation. Outside an executing command
    /// it runs as an immediate command.</remarks>
    public CommandResult ExecuteChild(TWorld world, in TCommand command)
    {
        // Outside an execution a child is a top-level command with its own full budget.
        if (!_executing) {
            return ExecuteImmediate(world, in command);
        }
        // Each child at any depth spends one shared step: from 256, the 256th child leaves 0 and
        // runs, the 257th drops to -1 and fails.
        if (--_remaining < 0) {
            return new CommandResult(false, "Combat command sequence budget exceeded.");
        }
        return _rules.Execute(world, in command, this);
    }

    /// <summary>Executes a turn command immediately, without staging or presentation callbacks.</summary>
    public CommandResult ExecuteImmediate(TWorld world, in TCommand command)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Nested commands must go through ExecuteChild instead.
        if (_executing) {
            return new CommandResult(false, "A combat command is already executing.");
        }

        _executing = true;
        _remaining = MaximumSteps;
        try {
            return _rules.Execute(world, in command, this);
        } finally {
            // Cleared even when the rules throw, so later executions are not refused.
            _executing = false;
        }
    }

    /// <summary>Finalizes an executed, cancelled or failed command once.</summary>
    public void Finish()
    {
        // Valid only after a result or cancellation, and once per Stage.
        if (
            _finished
            || Phase is not (
                CommandPhase.Executed or CommandPhase.Cancelled or CommandPhase.Failed
            )
        ) {
            throw new InvalidOperationException(
                "Only an executed, cancelled or failed command can finish once."
            );
        }
        // A failure stays Failed; otherwise the phase becomes Cancelled or Resolved.
        if (Phase != CommandPhase.Failed) {
            Phase = _cancelled ? CommandPhase.Cancelled : CommandPhase.Resolved;
        }
        // Drops the stored command so its data is not kept after the lifecycle ends.
        _command = default;
        _finished = true;
    }
}

/// <summary>Communicates whether a command completed.</summary>
public readonly record struct CommandResult(bool Succeeded, string? Error = null)
{
    /// <summary>The successful command result.</summary>
    public static readonly CommandResult Success = new(true);
}
