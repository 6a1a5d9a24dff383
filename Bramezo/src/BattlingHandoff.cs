using CalnoDex.Flow;

namespace Bramezo;

/// <summary>
/// Complete Battling launch packet derived from the C field launcher.  It is
/// retained as a pending request rather than overloading BattleEntryMode.
/// </summary>
public readonly record struct BattlingRequest(
    BattlingLaunch Launch,
    BattlingRule Rule,
    byte PlayerGear,
    byte OpponentGear,
    byte Rounds,
    byte Level);

/// <summary>
/// One-pending-request handoff to a collaborating game-module presentation.
/// The opaque receipt guarantees the result returns to its launcher.
/// </summary>
public sealed class BattlingHandoffState
{
    /// <summary>Active request, or null when idle.</summary>
    public BattlingRequest? Active { get; private set; }

    /// <summary>Launcher mailbox token for the active request.</summary>
    public PresentationReceipt Receipt { get; private set; }

    /// <summary>Latest result computed by the Battling presentation.</summary>
    public byte Result;

    /// <summary>Begin waiting for Battling to result.</summary>
    public bool Request(in BattlingRequest request, in PresentationReceipt receipt)
    {
        // Only one request may be pending at a time. This overload also rejects an unawaited
        // receipt.
        if (Active is not null || !receipt.Awaited)
            return false;
        Active = request;
        Receipt = receipt;
        return true;
    }

    /// <summary>Begin an unawaited host presentation.</summary>
    public bool Request(in BattlingRequest request)
    {
        if (Active is not null)
            return false;
        Active = request;
        // A default receipt marks the request as unawaited, which is the only case Return accepts.
        Receipt = default;
        return true;
    }

    /// <summary>Publish a result for an unawaited request and close the handoff.</summary>
    public bool Return(byte result)
    {
        // An awaited request has a non-default receipt and cannot close here. Only Cancel with the
        // matching receipt closes it.
        if (Active is null || Receipt != default)
            return false;
        Result = result;
        // Result stays set after the handoff closes, so it can still be read while idle.
        Active = null;
        return true;
    }

    /// <summary>Abort a pending request under its original launcher receipt.</summary>
    public bool Cancel(in PresentationReceipt receipt)
    {
        // Passing a default receipt also cancels an unawaited request, because it equals the
        // stored default.
        if (Active is null || Receipt != receipt)
            return false;
        Active = null;
        Receipt = default;
        return true;
    }
}
