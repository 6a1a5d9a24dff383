namespace Bramezo;

/// <summary>
/// A queued chained encounter.  The producer's handoff descriptor supplies
/// the immutable continuation inputs; this value supplies the overlay fields
/// that the producer cannot know before the finished fight exits.
/// </summary>
public readonly record struct ChainedBattle(int Formation, BattleEntryMode Entry)
{
    /// <summary>Build a queued continuation from an SPS operand register.</summary>
    public static ChainedBattle Queue(long formation, long entry)
    {
        // Formation must be 0 through 15. A value such as 16 or -1 throws here rather than being
        // cut down by the int cast below.
        if (formation is < 0 or >= 16)
            throw new ArgumentOutOfRangeException(
                nameof(formation),
                "Invalid chained battle formation: " + formation);
        return new((int)formation, BattleEntryRegisters.Mode(entry));
    }

    /// <summary>
    /// Convert a queued continuation on victory.  A loss aborts the chain; a
    /// win overlays only formation and entry onto the just-finished request.
    /// </summary>
    public static BattleHandoff? Next(
        in BattleHandoff finished,
        ChainedBattle? queued,
        Combat.BattleExit exit)
    {
        // A missing queue or a GameOver exit ends the chain with null. Every other exit continues
        // it.
        if (queued is not { } next || exit == Combat.BattleExit.GameOver)
            return null;
        // Every field except formation and entry is copied unchanged from the finished request.
        return finished with
        {
            Formation = next.Formation,
            Entry = next.Entry,
        };
    }
}
