namespace CalnoDex.Flow;

/// <summary>
/// Names one presented command for its completion: the issuing owner and its generation, and the
/// command and its generation. A receipt with no command id (the default) awaits nothing.
/// </summary>
public readonly record struct PresentationReceipt(long Owner, long OwnerGeneration, long CommandId, long CommandGeneration)
{
    /// <summary>Whether a completion is owed for this receipt.</summary>
    public bool Awaited => CommandId != 0;
}
