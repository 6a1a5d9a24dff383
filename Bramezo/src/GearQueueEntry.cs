using System;

namespace Bramezo;

/// <summary>
/// Remembers one queued gear change of the battle party-organization screen: the
/// variant the action–result block recorded for it.
/// </summary>
public struct GearQueueEntry
{
    /// <summary>
    /// Variant is a string, so in a default-initialised entry it is null, while Action and Ticket
    /// are 0.
    /// </summary>
    public string Variant;

    public long Action;

    public long Ticket;
}
