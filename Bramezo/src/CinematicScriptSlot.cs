namespace Bramezo;

// The retail cinematic execution owns record storage, not overlay fields.
public struct CinematicScriptSlot
{
    /// <summary>
    /// Both fields are long and are 0 in a default slot.
    /// </summary>
    public long Routine;
    public long Priority;
}
