namespace Bramezo.Battling;

/// <summary>Menu result-event kinds, field handlers at
/// <c>0x80079334-0x8007939C</c>.
/// <c>FUN_8002F6C4</c>.</summary>
public enum BattlingMenuEventKind
{
    /// <summary>
    /// Ints 0-12 with no gaps; each value selects one of thirteen field handlers.
    /// </summary>
    Sound = 0,
    LoadGear = 1,
    ReleaseGear = 2,
    Help = 3,
    Backdrop = 4,
    Capture = 5,
    StopSounds = 6,
    Versus = 7,
    Tutorial = 8,
    Exit = 9,
    ProgramState = 10,
    Pictures = 11,
    Marks = 12,
}
