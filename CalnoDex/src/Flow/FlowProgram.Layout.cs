/*
 * Builds a flow program from a span of instructions, copying them into the program's own array and
 * keeping the other settings as given. It then scans every instruction once to set
 * MaximumPresentationCount, the most presentations any single step can have showing at once.
 */
namespace CalnoDex.Flow;

public sealed partial class FlowProgram<TWorld, TPresentation>
{
    private FlowProgram(
        ReadOnlySpan<FlowInstruction<TWorld, TPresentation>> program,
        int signalCount,
        FlowLifecycle<TWorld>? lifecycle,
        int? stateSignal,
        string? startAction,
        FlowPresentationBatch<TWorld, TPresentation>? endCommands,
        FlowInterrupt<TWorld>[] interrupts,
        FlowInstructionBudget? budget)
    {
        _instructions = program.ToArray();
        _interrupts = interrupts;
        SignalCount = signalCount;
        Lifecycle = lifecycle;
        StateSignal = stateSignal;
        StartAction = startAction;
        EndPresentations = endCommands;
        Budget = budget;
        // One walk presents one batch at a time, so the widest batch bounds it.
        foreach (var instruction in _instructions)
        {
            // A PresentBatch counts its batch size and a Delay counts one; any other operation
            // counts zero. For example, batches of 3 and 5 plus a Delay give a maximum of 5. A
            // PresentBatch instruction must carry a batch, or this line fails.
            var count = instruction.Operation switch
            {
                FlowOperation.PresentBatch => instruction.Batch!.Count,
                FlowOperation.Delay => 1,
                _ => 0,
            };
            MaximumPresentationCount = Math.Max(MaximumPresentationCount, count);
        }
    }

    /// <summary>The instruction at an address.</summary>
    public ref readonly FlowInstruction<TWorld, TPresentation> this[int address] => ref _instructions[address];
}
