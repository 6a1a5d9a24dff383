namespace Bramezo;

// The cinematic execution state lives in execution records on the retail
// script (0x801f1220, a host partition's live sets); the endings read the
// named result and outcome flags back after a run (measured 0x8019fea0).
public enum CinematicOutcome : byte
{
    /// <summary>
    /// None is zero: no outcome has been recorded.
    /// </summary>
    None,
    Success,
    Defeat,
    Escape,
}
