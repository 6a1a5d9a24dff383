/*
 * Holds a plan of at most 256 actions and plays it back one step at a time behind a handshake.
 * Each Advance that reaches a new action raises Requested, and later Advance calls return false
 * until Acknowledge receives that same number. Begin swaps in the caller's list and hands back the
 * previous one cleared, so the two lists are reused. The calls go Begin, then optional edits
 * through Preparation or AppendPrepared, then Advance and Acknowledge in turn until Advance
 * returns false in Complete.
 */
namespace CalnoDex.Combat;

public enum SequencePhase : byte { Idle, Prepared, Playing, Complete }

/// <summary>Bounded caller-owned sequence with a prepared plan and one playback cursor.</summary>
public sealed partial class CommandSequence<TAction> where TAction : struct
{
    List<TAction> _actions;
    public SequencePhase Phase { get; private set; }
    public long Requested { get; private set; }
    public long Completed { get; private set; }
    public int Count => _actions.Count;
    public int Index => _index;
    public bool AwaitingPlayback => Completed != Requested;
    int _index = -1;
    /// <summary>
    /// Capacity only sizes the initial list and is held to the same 0–256 range as the plan.
    /// </summary>
    public CommandSequence(int capacity = 32) { if (capacity < 0 || capacity > 256) throw new ArgumentOutOfRangeException(nameof(capacity)); _actions = new(capacity); }
    public Span<TAction> Preparation => Phase is SequencePhase.Prepared ? System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_actions) : throw new InvalidOperationException("Only a prepared sequence can be calculated.");
    public void Begin(ref List<TAction> producer)
    {
        ArgumentNullException.ThrowIfNull(producer);
        // Refused while Prepared or Playing, or while a receipt is still unacknowledged.
        if ((Phase is not SequencePhase.Idle and not SequencePhase.Complete) || AwaitingPlayback) throw new InvalidOperationException("A sequence is already active.");
        if (producer.Count > 256) throw new ArgumentException("The plan exceeds its action limit.", nameof(producer));
        var old = _actions;
        _actions = producer;
        // The caller receives the old list back, emptied, to fill for the next plan.
        producer = old;
        producer.Clear();
        _index = -1;
        Phase = SequencePhase.Prepared;
    }

    public void AppendPrepared(in TAction action)
    {
        if (Phase is not SequencePhase.Prepared) throw new InvalidOperationException("Only a prepared sequence accepts an additional operation.");
        if (_actions.Count == 256) throw new InvalidOperationException("The plan exceeds its action limit.");
        _actions.Add(action);
    }
    public bool Advance()
    {
        if (Phase is SequencePhase.Complete || AwaitingPlayback) return false;
        if (Phase is not SequencePhase.Prepared and not SequencePhase.Playing) throw new InvalidOperationException("The sequence has not begun.");
        _index++;
        // With two actions the index goes 0 then 1, each raising Requested, and the third Advance
        // reaches 2 and completes. An empty plan completes on its first Advance.
        if (_index == _actions.Count) { Phase = SequencePhase.Complete; return false; }
        // Requested and Completed are never reset by Begin, so receipts keep rising across plans;
        // checked throws on overflow.
        Requested = checked(Requested + 1); Phase = SequencePhase.Playing; return true;
    }
    public bool Acknowledge(long receipt)
    {
        // Stale, early or repeated receipts are rejected without changing state.
        if (!AwaitingPlayback || receipt != Requested) return false;
        Completed = receipt;
        return true;
    }
}
