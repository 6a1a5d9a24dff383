/*
 * Defines the contracts a flow runner is built on: enums for operations, statuses and delay
 * clocks, binding interfaces that turn JSON elements into delegates over the world, and control
 * and presentation interfaces. The binding interfaces layer by inheritance: presentation bindings
 * add BindPresentation to the effect and condition bindings, and completion bindings add an
 * overload that also receives completion effects. Presented commands go to the host with a
 * PresentationReceipt, and that receipt later identifies them to Cancel and to
 * IFlowControl.Complete.
 */
using System.Text.Json;
namespace CalnoDex.Flow;
public enum FlowDelayClock : byte { Owner, Independent }
public enum FlowOperation : byte { Effect, Branch, Jump, Delay, Signal, Present, PresentBatch, End, Meter, Wait }
public enum FlowStatus : byte { Idle, Running, Delayed, AwaitingSignal, AwaitingPresentation, Complete, Cancelled, Faulted }
/// <summary>Write-once authored-to-runtime IR routing table for a runner.</summary>
public interface IFlowBindings<TWorld,TPresentation> where TWorld:class where TPresentation:struct {
    /// <summary>
    /// Binding happens once per JSON element; the returned delegate is then run against a world.
    /// </summary>
    Action<TWorld> BindEffect(JsonElement effect);
    Predicate<TWorld> BindCondition(JsonElement condition);
}
public interface IFlowDelayBindings<TWorld> where TWorld:class { Func<TWorld,long> BindDelay(JsonElement command); }
public interface IFlowPresentationBindings<TWorld,TPresentation>:IFlowBindings<TWorld,TPresentation> where TWorld:class where TPresentation:struct { Func<TWorld,TPresentation> BindPresentation(JsonElement command); }
/// <summary>A logical caller-owned milestone paired with its semantic completion effects.</summary>
public interface IFlowCompletionBindings<TWorld,TPresentation>:IFlowPresentationBindings<TWorld,TPresentation> where TWorld:class where TPresentation:struct {
    /// <summary>
    /// An overload, not a replacement: both BindPresentation forms remain on implementers.
    /// </summary>
    Func<TWorld,TPresentation> BindPresentation(JsonElement command, JsonElement completionEffects);
}
/// <summary>Caller-owned per-unit completion and deferred-effect targets.</summary>
public interface IFlowDependencyBindings {
    void ObserveEvent(int slot);
    void EndObservation();
}
public interface IFlowControl
{
    long Tick { get; }
    void Invalidate(int slot);
    void Changed(int slot);
    int Signal(int signal);
}
/// <summary>
/// The result arrives by in reference under a struct constraint, so it isn't copied into a box.
/// </summary>
public delegate void FlowResultEffect<TWorld,TResult>(TWorld world,in TResult result)
    where TWorld:class where TResult:struct;
/// <summary>Generic, non-allocating operation surface exposed to typed completions.</summary>
public interface IFlowControl<TWorld>:IFlowControl where TWorld:class {
    bool Complete(in PresentationReceipt receipt);
    /// <summary>
    /// Generic over a struct TResult so a typed result reaches apply without boxing.
    /// </summary>
    bool Complete<TResult>(in PresentationReceipt receipt,in TResult result,
        FlowResultEffect<TWorld,TResult> apply) where TResult:struct;
}
/// <summary>Queues caller-owned effects and carries a presented program to host time.</summary>
public interface IFlowPresentation<TPresentation> where TPresentation:struct {
    void Present(in PresentationReceipt receipt,in TPresentation command);
    void Cancel(in PresentationReceipt receipt);
}
