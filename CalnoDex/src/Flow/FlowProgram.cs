/*
 * Turns one authored JSON event into a flat instruction array plus its lifecycle, retirement
 * batch, interrupts and optional instruction budget. Compile checks every closed property set,
 * works out the completion handshakes in three passes over the nodes, and then emits each node's
 * transition rows in authored order. Each row is a conditional skip, effects, commands, a meter,
 * and a jump or an end. Jumps and conditional skips start with placeholder targets and are patched
 * once the addresses they point at are known. CompilePresentations turns each command array into a
 * single instruction. When an observer slot is given, all binding calls happen between
 * ObserveEvent and EndObservation.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CalnoDex.Flow;

/// <summary>A flat sequence of already bound logic and presentation instructions.</summary>
public sealed partial class FlowProgram<TWorld, TPresentation>
    where TWorld : class
    where TPresentation : struct
{
    /// <summary>
    /// Emitted instruction sequence, whose size Length reports; the jump targets and conditional
    /// skip targets computed in Compile are indices into the order in which instructions were added
    /// to the working list.
    /// </summary>
    private readonly FlowInstruction<TWorld, TPresentation>[] _instructions;
    /// <summary>
    /// Interrupt probes exposed through Interrupts; each one pairs a bound condition and an
    /// optional preemption effect with the start address of an existing node.
    /// </summary>
    private readonly FlowInterrupt<TWorld>[] _interrupts;

    /// <summary>Compiles an authored flow through typed bindings.</summary>
    /// <remarks>The compiler understands only the shared, closed authoring grammar and authored
    /// instruction shapes. Every predicate, mutation, delay, pause, timing source, and presentation
    /// payload is supplied by bindings induced by the concrete dependency structures, so no
    /// gameplay system, UI path, definitions path, or display vocabulary is baked in here.</remarks>
    public static FlowProgram<TWorld, TPresentation> Compile(
        JsonElement authored,
        IFlowBindings<TWorld, TPresentation> bindings,
        int? waitSignal = null,
        int? observerSlot = null)
    {
        // Every later step binds through this object, so a null is refused before any dependency
        // observation begins.
        ArgumentNullException.ThrowIfNull(bindings);
        // Only a negative signal is refused here; a null signal is accepted and becomes a problem
        // only if some node needs a fallback wait, which is checked per node later.
        if (waitSignal is < 0) { throw new ArgumentOutOfRangeException(nameof(waitSignal)); }
        // Stays null unless an observer slot is given, so without a slot no observation starts and
        // the finally block has nothing to end.
        IFlowDependencyBindings? dependencyBindings = null;
        if (observerSlot is { } observerSignalSlot)
        {
            // Asking for an observer slot requires bindings that can collect dependencies; other
            // bindings abort compilation before anything is bound.
            dependencyBindings = bindings as IFlowDependencyBindings
                ?? throw new ArgumentException(
                    "The authoring bindings cannot collect field dependencies.");
            // Observation opens here and closes in the finally block, so every condition, effect,
            // delay and presentation bound below is recorded under this slot, even when
            // compilation later throws.
            dependencyBindings.ObserveEvent(observerSignalSlot);
        }

        try
        {
            // Only this list receives emitted instructions; its Count at any moment is the address
            // the next instruction will occupy.
            var instructions = new List<FlowInstruction<TWorld, TPresentation>>();
            // Maps each node name to its first instruction address; it is filled during emission
            // and read by the jump patch loop and by interrupt resolution.
            var nodes = new List<(string Id, int Index)>();
            // Queued placeholder jumps as (instruction index, target node name), resolved to real
            // addresses after every node has been emitted.
            var transitions = new List<(int Index, string Target)>();
            // The entry property is required, and GetProperty throws when it is absent; a JSON
            // null entry is refused here, but whether it names a real node is only checked when
            // its jump is patched.
            var id = authored.GetProperty("entry").GetString()
                ?? throw new ArgumentException("An event has no entry node.", nameof(authored));
            // The event object has a closed grammar: any property outside this set, including a
            // misspelling, aborts compilation instead of being silently dropped.
            foreach (var eventProperty in authored.EnumerateObject())
            {
                if (eventProperty.Name is not ("id" or "entry" or "nodes" or "enter" or "when" or "sustain"
                    or "pause_when" or "auto_start" or "repeatable" or "interrupts" or "on_end" or "source"
                    or "end_when" or "journal_transitions" or "enter_commands" or "end_commands"
                    or "start_action" or "cancel_wait_on_end" or "instruction_budget"))
                {
                    throw new ArgumentException(
                        $"Unbound event property: {eventProperty.Name}", nameof(authored));
                }
            }

            // A journal request is refused only when it is true; false or an absent property
            // passes, and a non-boolean value makes GetBoolean throw.
            if (authored.TryGetProperty("journal_transitions", out var journal) && journal.GetBoolean())
            {
                throw new ArgumentException("A journal requires a typed observer binding.", nameof(authored));
            }

            if (authored.TryGetProperty("cancel_wait_on_end", out var cancelWaitOnEnd))
            {
                _ = cancelWaitOnEnd.GetBoolean();
            }

            FlowInstructionBudget? budget = null;
            // The budget is optional, but when it is present its property set is closed and all
            // three integers are required, because GetProperty throws on a missing one.
            if (authored.TryGetProperty("instruction_budget", out var authoredBudget))
            {
                foreach (var budgetProperty in authoredBudget.EnumerateObject())
                {
                    if (budgetProperty.Name is not ("group" or "per_tick" or "maximum"))
                    {
                        throw new ArgumentException(
                            $"Unbound instruction budget property: {budgetProperty.Name}", nameof(authored));
                    }
                }
                budget = new FlowInstructionBudget(
                    authoredBudget.GetProperty("group").GetInt32(),
                    authoredBudget.GetProperty("per_tick").GetInt32(),
                    authoredBudget.GetProperty("maximum").GetInt32());
            }

            // Retirement commands neither wait nor own a receipt.
            FlowPresentationBatch<TWorld, TPresentation>? endCommands = null;
            // An empty end_commands array is treated like an absent one and leaves endCommands
            // null.
            if (authored.TryGetProperty("end_commands", out var authoredEndCommands)
                && authoredEndCommands.GetArrayLength() > 0)
            {
                // Retirement commands can only be bound through concrete presentation bindings;
                // bindings without them fail as soon as a non-empty batch is authored.
                var endBindings = bindings as IFlowPresentationBindings<TWorld, TPresentation>
                    ?? throw new ArgumentException("Retirement commands need concrete presentation bindings.");
                var retirement = new FlowPresentationBinding<TWorld, TPresentation>[authoredEndCommands.GetArrayLength()];
                var r = 0;
                foreach (var endCommand in authoredEndCommands.EnumerateArray())
                {
                    // Every retirement command needs a type. A wait type, or await set to true, is
                    // refused, so the batch can finish without ever producing a receipt.
                    if (endCommand.GetProperty("type").GetString() == "wait"
                        || (endCommand.TryGetProperty("await", out var endAwait) && endAwait.GetBoolean()))
                    {
                        throw new ArgumentException("Retirement commands cannot wait or own a receipt.");
                    }
                    // Each command is bound as not awaited and stored at its authored position, so
                    // the batch keeps the JSON array order.
                    retirement[r++] = new FlowPresentationBinding<TWorld, TPresentation>(
                        endBindings.BindPresentation(endCommand), false);
                }
                endCommands = new FlowPresentationBatch<TWorld, TPresentation>(retirement);
            }

            FlowLifecycle<TWorld>? lifecycle = null;
            // A lifecycle object is built only when at least one lifecycle key appears; an event
            // with none of them leaves lifecycle null.
            if (authored.TryGetProperty("when", out _)
                || authored.TryGetProperty("sustain", out _)
                || authored.TryGetProperty("pause_when", out _)
                || authored.TryGetProperty("auto_start", out _)
                || authored.TryGetProperty("repeatable", out _)
                || authored.TryGetProperty("enter", out _)
                || authored.TryGetProperty("on_end", out _)
                || authored.TryGetProperty("end_when", out _)
                || authored.TryGetProperty("interrupts", out _)
                || authored.TryGetProperty("start_action", out _))
            {
                Action<TWorld>? enter = null;
                Action<TWorld, FlowEndReason>? ending = null;
                if (authored.TryGetProperty("enter", out var enterEffects))
                {
                    // Enter effects are bound once, at compile time, into an array the same size
                    // as the JSON array; the closure then replays them in authored order each time
                    // it runs.
                    var bound = new Action<TWorld>[enterEffects.GetArrayLength()];
                    var k = 0;
                    foreach (var effect in enterEffects.EnumerateArray())
                    {
                        bound[k++] = bindings.BindEffect(effect);
                    }
                    enter = world =>
                    {
                        foreach (var apply in bound)
                        {
                            apply(world);
                        }
                    };
                }

                if (authored.TryGetProperty("on_end", out var endEffects))
                {
                    // The on_end effects are bound into an array in the same way as the enter
                    // effects.
                    var bound = new Action<TWorld>[endEffects.GetArrayLength()];
                    var k = 0;
                    foreach (var effect in endEffects.EnumerateArray())
                    {
                        bound[k++] = bindings.BindEffect(effect);
                    }
                    // The end reason argument is ignored, so the same on_end effects run whatever
                    // reason ended the event.
                    ending = (world, _) =>
                    {
                        foreach (var apply in bound)
                        {
                            apply(world);
                        }
                    };
                }

                // Starts as an empty array, so EndWhen is never null on a lifecycle that has no
                // end_when property.
                var endConditions = Array.Empty<FlowEndCondition<TWorld>>();
                if (authored.TryGetProperty("end_when", out var endWhen))
                {
                    endConditions = new FlowEndCondition<TWorld>[endWhen.GetArrayLength()];
                    var e = 0;
                    foreach (var authoredEnding in endWhen.EnumerateArray())
                    {
                        // Each ending entry is closed to when and reason; any other key aborts
                        // compilation.
                        foreach (var endingProperty in authoredEnding.EnumerateObject())
                        {
                            if (endingProperty.Name is not ("when" or "reason"))
                            {
                                throw new ArgumentException(
                                    $"Unbound event ending property: {endingProperty.Name}");
                            }
                        }

                        // The reason must be a non-empty string; a missing reason makes
                        // GetProperty throw, and a non-string value makes GetString throw.
                        var reason = authoredEnding.GetProperty("reason").GetString();
                        if (string.IsNullOrEmpty(reason))
                        {
                            throw new ArgumentException("An event ending needs its concrete reason.");
                        }
                        // Ending conditions keep their authored order, and each one carries the
                        // reason that is reported when it fires.
                        endConditions[e++] = new FlowEndCondition<TWorld>(
                            bindings.BindCondition(authoredEnding.GetProperty("when")),
                            new FlowEndReason(reason));
                    }
                }

                // The flags are true only when they are present and set to true. The three
                // predicates stay null when absent, so an unconditioned event has no eligibility,
                // sustain or pause checks.
                lifecycle = new FlowLifecycle<TWorld>
                {
                    AutoStart = authored.TryGetProperty("auto_start", out var autoStart) && autoStart.GetBoolean(),
                    Repeatable = authored.TryGetProperty("repeatable", out var repeatable) && repeatable.GetBoolean(),
                    Eligible = authored.TryGetProperty("when", out var eligible)
                        ? bindings.BindCondition(eligible)
                        : null,
                    Sustain = authored.TryGetProperty("sustain", out var sustain)
                        ? bindings.BindCondition(sustain)
                        : null,
                    Paused = authored.TryGetProperty("pause_when", out var paused)
                        ? bindings.BindCondition(paused)
                        : null,
                    Enter = enter,
                    End = ending,
                    EndWhen = endConditions,
                };
            }

            // Nodes left by a completion action are response handshakes. Each
            // must be entered through an awaited command.
            var returns = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Every completion route out of one handshake binds the same
            // ordered result assignments, which travel with the command that
            // enters the handshake.
            var handshakeResults = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // First pass: a node becomes a handshake as soon as any of its transitions has the
            // action event.complete. It is recorded in returns as not yet issued, and the third
            // pass flips that flag.
            foreach (var node in authored.GetProperty("nodes").EnumerateObject())
            {
                foreach (var transition in node.Value.GetProperty("transitions").EnumerateArray())
                {
                    if (transition.TryGetProperty("action", out var action)
                        && string.Equals(action.GetString(), "event.complete", StringComparison.Ordinal))
                    {
                        // TryAdd keeps the existing entry, so a node with several completion rows
                        // is recorded only once.
                        returns.TryAdd(node.Name, false);
                        if (transition.TryGetProperty("effects", out var completionEffects))
                        {
                            // Only completion effects that contain at least one facts-scoped
                            // assignment become the node's result snapshot; completion effects
                            // without one leave the node without a snapshot.
                            var bankedResultAssignments = 0;
                            foreach (var completionEffect in completionEffects.EnumerateArray())
                            {
                                if (completionEffect.TryGetProperty("scope", out var completionScope)
                                    && string.Equals(completionScope.GetString(), "facts",
                                        StringComparison.Ordinal))
                                {
                                    bankedResultAssignments++;
                                }
                            }
                            if (bankedResultAssignments != 0)
                            {
                                if (handshakeResults.TryGetValue(node.Name, out var expected))
                                {
                                    // DeepEquals compares the whole effects arrays, element by
                                    // element in order, so two completion rows that list the same
                                    // assignments in a different order count as different and
                                    // abort.
                                    if (!JsonElement.DeepEquals(expected, completionEffects))
                                    {
                                        throw new ArgumentException(
                                            "Result branches require the same bound result assignments.");
                                    }
                                }
                                else
                                {
                                    handshakeResults.Add(node.Name, completionEffects);
                                }
                            }
                        }
                    }
                }
            }
            // Second pass: a node with a snapshot may hold only completion rows, and every row's
            // effects must deep-equal the snapshot. An automatic row, or a completion row without
            // effects, aborts, so the assignments sent with the entering command hold on every
            // exit.
            foreach (var node in authored.GetProperty("nodes").EnumerateObject())
            {
                if (!handshakeResults.TryGetValue(node.Name, out var snapshot))
                {
                    continue;
                }
                foreach (var transition in node.Value.GetProperty("transitions").EnumerateArray())
                {
                    if (!transition.TryGetProperty("action", out var routeAction)
                        || !string.Equals(routeAction.GetString(), "event.complete", StringComparison.Ordinal)
                        || !transition.TryGetProperty("effects", out var routeEffects)
                        || !JsonElement.DeepEquals(snapshot, routeEffects))
                    {
                        throw new ArgumentException(
                            "Every result branch must bind the same result assignments.");
                    }
                }
            }
            // Entry commands count as issuing a handshake at the entry node only when at least one
            // of them is awaited.
            var hasEntryCommands = authored.TryGetProperty("enter_commands", out var entryCommands);
            var handshakeAwaits = false;
            if (hasEntryCommands)
            {
                foreach (var entryCommand in entryCommands.EnumerateArray())
                {
                    if (entryCommand.TryGetProperty("await", out var entryAwait) && entryAwait.GetBoolean())
                    {
                        handshakeAwaits = true;
                    }
                }
            }
            // If the entry node is itself a handshake, it needs an awaited entry batch; once that
            // is present it counts as issued.
            if (returns.ContainsKey(id))
            {
                if (!handshakeAwaits)
                {
                    throw new ArgumentException(
                        "An event cannot enter at an unissued completion handshake.");
                }
                returns[id] = true;
            }
            // Third pass: every edge whose to names a handshake must carry an awaited command in
            // its own commands array. Edges without to, and edges into ordinary nodes, are
            // skipped.
            foreach (var node in authored.GetProperty("nodes").EnumerateObject())
            {
                foreach (var transition in node.Value.GetProperty("transitions").EnumerateArray())
                {
                    if (!transition.TryGetProperty("to", out var target)
                        || !returns.ContainsKey(target.GetString()!))
                    {
                        continue;
                    }

                    var awaits = false;
                    if (transition.TryGetProperty("commands", out var commands))
                    {
                        foreach (var command in commands.EnumerateArray())
                        {
                            if (command.TryGetProperty("await", out var commandAwait) && commandAwait.GetBoolean())
                            {
                                awaits = true;
                            }
                        }
                    }
                    // An edge into a handshake with no commands, or with only unawaited ones, is
                    // refused, because no instruction would produce the receipt the handshake
                    // waits for.
                    if (!awaits)
                    {
                        throw new ArgumentException(
                            "A completion handshake has an incoming edge without an owned awaited instruction.");
                    }
                    returns[target.GetString()!] = true;
                }
            }
            // A handshake that neither an awaited edge nor an awaited entry batch reaches is
            // refused, so each handshake ends up with at least one issuing instruction.
            foreach (var declaredReturn in returns)
            {
                if (!declaredReturn.Value)
                {
                    throw new ArgumentException("A completion handshake has no issuing instruction.");
                }
            }

            // When present, the entry batch is instruction 0. An empty array emits nothing, so the
            // entry jump becomes instruction 0 instead.
            if (hasEntryCommands && entryCommands.GetArrayLength() > 0)
            {
                // This batch belongs to the entry edge and runs before the
                // entry node is first evaluated.
                JsonElement entryResult = default;
                // TryGetValue leaves entryResult as default (Undefined) on a miss, which tells
                // CompilePresentations that no result assignments or single-await rule apply.
                handshakeResults.TryGetValue(id, out entryResult);
                instructions.Add(CompilePresentations(entryCommands, bindings, entryResult));
            }

            // The program continues with a jump to the entry node.
            transitions.Add((instructions.Count, id));
            // Address 0 is only a placeholder, because the entry node's address is unknown until
            // every node has been emitted; the patch loop overwrites it.
            instructions.Add(new FlowInstruction<TWorld, TPresentation>(FlowOperation.Jump, 0));

            foreach (var node in authored.GetProperty("nodes").EnumerateObject())
            {
                // A node owns only its strict transition table. Unknown node
                // fields must never be ignored because their absence could
                // weaken an authored wait or branch.
                foreach (var nodeProperty in node.Value.EnumerateObject())
                {
                    // A node object may contain nothing but its transitions array.
                    if (nodeProperty.Name is not "transitions")
                    {
                        throw new ArgumentException(
                            $"A synchronous event contains an unsupported node property: {nodeProperty.Name}",
                            nameof(authored));
                    }
                }

                // EnumerateObject yields a property name once for each time it is authored, so a
                // node name written twice is caught here by an ordinal scan of the nodes emitted
                // so far.
                if (nodes.Exists(existing => string.Equals(existing.Id, node.Name, StringComparison.Ordinal)))
                {
                    throw new ArgumentException("Duplicate event node.", nameof(authored));
                }

                // A node's address is the instruction count before its first row, so jumps and
                // interrupts into the node land on that row's first instruction.
                nodes.Add((node.Name, instructions.Count));

                // Set once a row compiles without a condition. It makes any later row an error,
                // and it decides whether the node needs a fallback wait.
                var terminalTransition = false;
                foreach (var transition in node.Value.GetProperty("transitions").EnumerateArray())
                {
                    if (terminalTransition)
                    {
                        // Rows are evaluated in order and an unconditional
                        // row owns its state, so no row after it is
                        // reachable and no dead program instructions may be
                        // emitted for it.
                        throw new ArgumentException(
                            "An event transition is unreachable.", nameof(authored));
                    }

                    foreach (var transitionProperty in transition.EnumerateObject())
                    {
                        // Each transition row has a closed property set as well; any other key
                        // aborts compilation.
                        if (transitionProperty.Name is not "automatic" and not "action" and not "source"
                            and not "when"
                            and not "effects" and not "commands" and not "to" and not "end" and not "meter")
                        {
                            throw new ArgumentException(
                                $"A synchronous event contains an unsupported transition property: {transitionProperty.Name}",
                                nameof(authored));
                        }
                    }

                    var isCompletion = transition.TryGetProperty("action", out var action)
                        && string.Equals(action.GetString(), "event.complete", StringComparison.Ordinal);
                    JsonElement completionCondition = default;
                    if (isCompletion)
                    {
                        // The first pass already put every node with a completion row into
                        // returns, so this mainly refuses a completion row that also sets
                        // automatic.
                        if (!returns.ContainsKey(node.Name)
                            || transition.TryGetProperty("automatic", out _))
                        {
                            throw new ArgumentException(
                                "A completion handshake contains unbound behavior.");
                        }
                        // A completion row must have a when. It is either the bare receipt
                        // predicate or an all array whose first element is the receipt and whose
                        // remaining elements are result clauses.
                        var completionPredicate = transition.GetProperty("when");
                        if (completionPredicate.TryGetProperty("all", out var meaningfulCompletion))
                        {
                            var clauses = 0;
                            foreach (var _ in completionPredicate.EnumerateObject())
                            {
                                clauses++;
                            }

                            // The all must be the only key of the predicate and must hold the
                            // receipt plus at least one result clause; a one-element all is
                            // refused.
                            if (clauses != 1 || meaningfulCompletion.GetArrayLength() < 2)
                            {
                                throw new ArgumentException(
                                    "A guarded completion needs its receipt and a bound result condition.");
                            }
                            // With two elements the second becomes the condition unchanged. With
                            // four elements [r, a, b, c], the receipt is r and elements 1 to 3 are
                            // rewrapped into a new element {"all":[a, b, c]}.
                            completionPredicate = meaningfulCompletion[0];
                            if (meaningfulCompletion.GetArrayLength() == 2)
                            {
                                completionCondition = meaningfulCompletion[1];
                            }
                            else
                            {
                                var clauses_ = new JsonElement[meaningfulCompletion.GetArrayLength() - 1];
                                for (var clause = 0; clause < clauses_.Length; clause++)
                                {
                                    clauses_[clause] = meaningfulCompletion[clause + 1];
                                }
                                completionCondition = JsonSerializer.SerializeToElement(new { all = clauses_ });
                            }
                        }
                        // The receipt predicate is only validated and never bound, so at run time
                        // only the result condition, when there is one, is checked on a completion
                        // row.
                        var completionClauses = 0;
                        foreach (var completionClause in completionPredicate.EnumerateObject())
                        {
                            completionClauses++;
                            if (completionClause.Name is not ("scope" or "path" or "value_path"))
                            {
                                throw new ArgumentException(
                                    "A completion handshake has an unbound result predicate.");
                            }
                        }

                        var completionPath = completionPredicate.GetProperty("path");
                        var completionValue = completionPredicate.GetProperty("value_path");
                        // The receipt must be exactly {scope: facts, path: [command_id],
                        // value_path: [_event_pending, the event's id]}, so it can only name this
                        // event's own pending command; the event's id is required here.
                        if (completionClauses != 3
                            || !string.Equals(completionPredicate.GetProperty("scope").GetString(), "facts",
                                StringComparison.Ordinal)
                            || completionPath.GetArrayLength() != 1
                            || completionPath[0].GetString() != "command_id"
                            || completionValue.GetArrayLength() != 2
                            || completionValue[0].GetString() != "_event_pending"
                            || completionValue[1].GetString() != authored.GetProperty("id").GetString())
                        {
                            throw new ArgumentException(
                                "A completion handshake does not identify this event's owned instruction.");
                        }
                    }
                    else if (transition.TryGetProperty("action", out _)
                        || !transition.TryGetProperty("automatic", out var automatic)
                        || !automatic.GetBoolean())
                    {
                        throw new ArgumentException(
                            "An event cannot wait for an unbound action.", nameof(authored));
                    }

                    // Both stay at -1 and null for an unconditional row; they are set only when a
                    // placeholder skip instruction has been emitted.
                    var waitIndex = -1;
                    Predicate<TWorld>? condition = null;
                    // A guarded completion row binds only its result condition. A plain completion
                    // row falls through to the terminal branch and owns its node unconditionally.
                    if (isCompletion && completionCondition.ValueKind != JsonValueKind.Undefined)
                    {
                        waitIndex = instructions.Count;
                        condition = bindings.BindCondition(completionCondition);
                        // The conditional skip is emitted with target 0 and retargeted at the end
                        // of the row, once the size of the row's body is known.
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(
                            condition, targetAddress: 0));
                    }
                    else if (!isCompletion && transition.TryGetProperty("when", out var predicate))
                    {
                        // Automatic rows with a when get the same kind of placeholder skip.
                        waitIndex = instructions.Count;
                        condition = bindings.BindCondition(predicate);
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(
                            condition, targetAddress: 0));
                    }
                    else
                    {
                        // A row with nothing to check makes the row terminal; any later row in
                        // this node is unreachable and is rejected at the top of the next
                        // iteration.
                        terminalTransition = true;
                    }

                    // A handshake's result assignments are issued with the
                    // command that enters it, not on its completion edges.
                    if (!handshakeResults.ContainsKey(node.Name)
                        && transition.TryGetProperty("effects", out var effects) && effects.GetArrayLength() > 0)
                    {
                        var bound = new Action<TWorld>[effects.GetArrayLength()];
                        var k = 0;
                        foreach (var effect in effects.EnumerateArray())
                        {
                            bound[k++] = bindings.BindEffect(effect);
                        }
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(world =>
                        {
                            foreach (var apply in bound)
                            {
                                apply(world);
                            }
                        }));
                    }

                    if (transition.TryGetProperty("commands", out var commands)
                        && commands.GetArrayLength() > 0)
                    {
                        // A command batch is owned by the outgoing edge. When
                        // its destination is a handshake, the batch carries
                        // that handshake's ordered result assignments.
                        JsonElement completionResult = default;
                        // completionResult stays Undefined unless the destination is a handshake
                        // with a snapshot; a row that ends with end instead of to never receives
                        // assignments.
                        if (transition.TryGetProperty("to", out var commandTarget))
                        {
                            handshakeResults.TryGetValue(commandTarget.GetString()!, out completionResult);
                        }
                        instructions.Add(CompilePresentations(commands, bindings, completionResult));
                    }

                    // A meter needs the event's budget, may not sit on a completion row, and must
                    // be a non-negative integer; GetInt32 throws for a non-integer value.
                    if (transition.TryGetProperty("meter", out var meter))
                    {
                        if (budget is null)
                        {
                            throw new ArgumentException(
                                "A metered transition needs the event's instruction budget.",
                                nameof(authored));
                        }
                        if (isCompletion || meter.GetInt32() < 0)
                        {
                            throw new ArgumentException(
                                "An event has an invalid instruction meter.", nameof(authored));
                        }
                        // The meter instruction comes after effects and commands, just before the
                        // row's jump or end.
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(
                            FlowOperation.Meter, meter.GetInt32()));
                    }

                    var hasTarget = transition.TryGetProperty("to", out var targetName);
                    var hasEnding = transition.TryGetProperty("end", out var end);
                    // Exactly one of to and end is required: a row with both, or with neither,
                    // aborts.
                    if (hasTarget == hasEnding)
                    {
                        throw new ArgumentException(
                            "An event transition requires one destination or end.", nameof(authored));
                    }

                    if (hasTarget)
                    {
                        var targetState = targetName.GetString()
                            ?? throw new ArgumentException("An event destination is missing.", nameof(authored));
                        // The jump index and the target name are queued so that the patch loop can
                        // fill in the target's address.
                        transitions.Add((instructions.Count, targetState));
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(FlowOperation.Jump, 0));
                    }
                    else if (end.ValueKind != JsonValueKind.String
                        || string.IsNullOrEmpty(end.GetString()))
                    {
                        throw new ArgumentException(
                            "An event has an invalid ending.", nameof(authored));
                    }
                    else
                    {
                        instructions.Add(new FlowInstruction<TWorld, TPresentation>(
                            new FlowEndReason(end.GetString()!)));
                    }

                    // The skip is retargeted to the current count, the address just past this
                    // row's last instruction. That is the start of the next row or the node's
                    // fallback wait. A row at 10 made of skip, effects and jump occupies 10 to 12,
                    // so its skip targets 13.
                    if (condition is not null)
                    {
                        instructions[waitIndex] = new FlowInstruction<TWorld, TPresentation>(
                            condition, instructions.Count);
                    }
                }

                // When every row is conditional, none of them may match, so the node ends in a
                // wait on the state-change signal; a null signal aborts here.
                if (!terminalTransition)
                {
                    if (waitSignal is not int activatedSignal || activatedSignal < 0)
                    {
                        throw new ArgumentException(
                            "A conditional event node needs its bound state-change signal.",
                            nameof(authored));
                    }

                    // Waits on the shared signal, then jumps back to the node's own start so its
                    // rows are evaluated again in order.
                    instructions.Add(new FlowInstruction<TWorld, TPresentation>(
                        FlowOperation.Wait, activatedSignal));

                    // None of the node's ordered transitions matched. Once the
                    // state changes, its table is evaluated again.
                    transitions.Add((instructions.Count, node.Name));
                    instructions.Add(new FlowInstruction<TWorld, TPresentation>(FlowOperation.Jump, 0));
                }
            }

            // Each queued jump is resolved by an ordinal name match against the emitted nodes; a
            // name that matches no node aborts compilation.
            foreach (var transition in transitions)
            {
                var address = -1;
                foreach (var node in nodes)
                {
                    if (node.Id == transition.Target)
                    {
                        address = node.Index;
                        break;
                    }
                }

                if (address < 0)
                {
                    throw new ArgumentException(
                        $"An event destination does not exist: {transition.Target}", nameof(authored));
                }

                // Patching writes a fresh instruction in place, so indices recorded earlier,
                // including conditional skip targets, keep their meaning.
                instructions[transition.Index] = new FlowInstruction<TWorld, TPresentation>(
                    FlowOperation.Jump, address);
            }

            var activeInterrupts = Array.Empty<FlowInterrupt<TWorld>>();
            // Interrupts keep their authored order in the array.
            if (authored.TryGetProperty("interrupts", out var interrupts))
            {
                activeInterrupts = new FlowInterrupt<TWorld>[interrupts.GetArrayLength()];
                var interruptIndex = 0;
                foreach (var authoredInterrupt in interrupts.EnumerateArray())
                {
                    // An interrupt's property set is closed to when, effects and to.
                    foreach (var interruptProperty in authoredInterrupt.EnumerateObject())
                    {
                        if (interruptProperty.Name is not ("when" or "effects" or "to"))
                        {
                            throw new ArgumentException(
                                $"Unbound interrupt property: {interruptProperty.Name}");
                        }
                    }

                    // The to value must name an emitted node; a missing name, or a JSON null,
                    // matches nothing and aborts compilation.
                    var targetName = authoredInterrupt.GetProperty("to").GetString();
                    var target = -1;
                    foreach (var node in nodes)
                    {
                        if (node.Id == targetName)
                        {
                            target = node.Index;
                            break;
                        }
                    }
                    if (target < 0)
                    {
                        throw new ArgumentException($"An interrupt destination does not exist: {targetName}");
                    }

                    // An empty effects array leaves the preemption effect null, the same as an
                    // absent one; otherwise the effects replay in authored order.
                    Action<TWorld>? preemptionEffect = null;
                    if (authoredInterrupt.TryGetProperty("effects", out var preemptionEffects)
                        && preemptionEffects.GetArrayLength() > 0)
                    {
                        var bound = new Action<TWorld>[preemptionEffects.GetArrayLength()];
                        var k = 0;
                        foreach (var effect in preemptionEffects.EnumerateArray())
                        {
                            bound[k++] = bindings.BindEffect(effect);
                        }
                        preemptionEffect = world =>
                        {
                            foreach (var apply in bound)
                            {
                                apply(world);
                            }
                        };
                    }
                    // The when is required and is bound after the effects, so dependency
                    // observation sees the effects first.
                    var condition = bindings.BindCondition(authoredInterrupt.GetProperty("when"));
                    activeInterrupts[interruptIndex++] = new FlowInterrupt<TWorld>(
                        condition, preemptionEffect, target);
                }
            }

            // AsSpan exposes the list's backing storage without copying; the list is not modified
            // after this point.
            var program = CollectionsMarshal.AsSpan(instructions);
            // The signal count is one more than the wait signal, so a signal of 3 gives 4, and no
            // signal gives 0. The checked addition turns int.MaxValue into an OverflowException
            // instead of a wrap to a negative count.
            var localWaitCount = waitSignal is { } waitSignalValue
                ? checked(waitSignalValue + 1)
                : 0;
            // A start_action that is present must be a non-null string: JSON null throws here, and
            // a non-string value makes GetString throw.
            return new FlowProgram<TWorld, TPresentation>(
                program,
                localWaitCount,
                lifecycle,
                waitSignal,
                authored.TryGetProperty("start_action", out var startAction)
                    ? startAction.GetString() ?? throw new ArgumentException(
                        "A start action is null.")
                    : null,
                endCommands,
                activeInterrupts,
                budget);
        }
        finally
        {
            // Runs on success and on every exception above, so an observation started at the top
            // never stays open.
            dependencyBindings?.EndObservation();
        }
    }

    /// <summary>Creates one authored presentation instruction.</summary>
    private static FlowInstruction<TWorld, TPresentation> CompilePresentations(
        JsonElement commands, IFlowBindings<TWorld, TPresentation> bindings,
        JsonElement completionEffects)
    {
        // A batch that enters a result handshake owns exactly one awaited
        // command, and that command receives the handshake's result
        // assignments.
        var hasReturnEffects = completionEffects.ValueKind != JsonValueKind.Undefined;
        // A batch entering a result handshake must contain exactly one awaited command, and the
        // bindings must support completion bindings, because only that command can carry the
        // result assignments.
        if (hasReturnEffects)
        {
            var awaitedCommands = 0;
            foreach (var command in commands.EnumerateArray())
            {
                if (command.TryGetProperty("await", out var awaits) && awaits.GetBoolean())
                {
                    awaitedCommands++;
                }
            }
            if (awaitedCommands != 1 || bindings is not IFlowCompletionBindings<TWorld, TPresentation>)
            {
                throw new ArgumentException(
                    "A result handshake needs one owned typed result producer.");
            }
        }
        // Entries are stored in authored order, and the array has one slot per command.
        var compiled = new FlowPresentationBinding<TWorld, TPresentation>[commands.GetArrayLength()];
        var index = 0;
        foreach (var command in commands.EnumerateArray())
        {
            // A command is awaited only when await is present and set to true.
            var awaits = command.TryGetProperty("await", out var await) && await.GetBoolean();
            var type = command.GetProperty("type").GetString();
            // A wait is a source delay: it must be awaited, needs delay bindings, and cannot
            // appear in a result batch.
            if (type == "wait")
            {
                if (hasReturnEffects)
                {
                    throw new ArgumentException(
                        "A source delay produces no presentation result.");
                }
                if (!awaits || bindings is not IFlowDelayBindings<TWorld> delayBindings)
                {
                    throw new ArgumentException(
                        "An authored wait needs an awaited source-clock binding.");
                }
                // The args object is required for a wait. A missing or true pause_clock makes the
                // delay follow the owner's clock; false makes it run on an independent clock.
                var pausesWithOwner = !command.GetProperty("args").TryGetProperty(
                    "pause_clock", out var pausePolicy) || pausePolicy.GetBoolean();
                compiled[index++] = new FlowPresentationBinding<TWorld, TPresentation>(
                    delayBindings.BindDelay(command),
                    pausesWithOwner ? FlowDelayClock.Owner : FlowDelayClock.Independent);
                continue;
            }
            // Presentation bindings are checked for each command, so a batch that holds only waits
            // compiles without them.
            if (bindings is not IFlowPresentationBindings<TWorld, TPresentation> presentationBindings)
            {
                throw new ArgumentException("An event has no typed presentation bindings.", nameof(bindings));
            }
            // Only the awaited command in a result batch receives the completion effects. The cast
            // cannot fail because the check at the top required the completion bindings.
            var present = hasReturnEffects && awaits
                ? ((IFlowCompletionBindings<TWorld, TPresentation>)bindings)
                    .BindPresentation(command, completionEffects)
                : presentationBindings.BindPresentation(command);
            compiled[index++] = new FlowPresentationBinding<TWorld, TPresentation>(present, awaits);
        }

        // A one-entry batch whose binding carries a delay, as the wait path builds, becomes a
        // standalone Delay instruction with that entry's clock choice. Every other batch becomes a
        // single presentation-batch instruction.
        return compiled.Length == 1 && compiled[0].Delay is { } delay
            ? new FlowInstruction<TWorld, TPresentation>(FlowOperation.Delay, delay, compiled[0].PauseWithOwner)
            : new FlowInstruction<TWorld, TPresentation>(
                new FlowPresentationBatch<TWorld, TPresentation>(compiled));
    }

    /// <summary>The interrupt probes. Empty when the event preempts nothing.</summary>
    public ReadOnlySpan<FlowInterrupt<TWorld>> Interrupts => _interrupts;

    /// <summary>The number of encoded instructions.</summary>
    public int Length => _instructions.Length;

    /// <summary>The local state signals of a synchronous walk.</summary>
    public int SignalCount { get; }

    /// <summary>The state-change signal conditional nodes wait on, if any.</summary>
    public int? StateSignal { get; }

    /// <summary>The authored cold/repeat/pause/stop lifecycle decisions.</summary>
    public FlowLifecycle<TWorld> Lifecycle { get; }

    /// <summary>An authored restricted lifecycle command batch. It has no wait
    /// or receipt.</summary>
    public FlowPresentationBatch<TWorld, TPresentation> EndPresentations { get; }

    /// <summary>The command started with a cold start, if any.</summary>
    public string? StartAction { get; }

    /// <summary>An upper bound of one walk's simultaneous presentation commands.</summary>
    public int MaximumPresentationCount { get; }

    /// <summary>The authored instruction budget, or null when the flow
    /// declares none.</summary>
    public FlowInstructionBudget? Budget { get; }
}
