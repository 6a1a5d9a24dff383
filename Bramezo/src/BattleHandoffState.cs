using CalnoDex.Flow;

namespace Bramezo;

/// <summary>A field's mailbox for one pending battle request.</summary>
public sealed class BattleHandoffState
{
    /// <summary>The pending request, or null when idle.</summary>
    public BattleHandoff? Active { get; private set; }

    /// <summary>The launcher's token for the pending request.</summary>
    public PresentationReceipt Receipt { get; private set; }

    /// <summary>Run when the battle has returned to its source.</summary>
    public Action? Returned { get; private set; }

    /// <summary>Holds a battle request; false while another one is pending.</summary>
    public bool Request(in BattleHandoff request, in PresentationReceipt receipt, Action? returned = null)
    {
        // Only one battle may be pending at a time.
        if (Active is not null)
            return false;
        Active = request;
        Receipt = receipt;
        Returned = returned;
        return true;
    }
}
