namespace Bramezo.Field;

/// <summary>
/// What the movie player's per-vsync driver (field 0xB8) does each tick: only
/// the fixed two-word 31-record dispatch file (0x9C68) and the
/// 534-record group-0x12 cue player for the CURRENT sequence list (0x96C0).
/// </summary>
public enum FieldMovieFrame
{
    /// <summary>Per-tick no-op: paused, unqueued, or the marker/schedule
    /// gate (requested != shown) is held.</summary>
    None,

    /// <summary>The 31-record dispatch (records <= 127 are no-ops: the ID>>4
    /// target chain misses every armed object).</summary>
    Scripts,

    /// <summary>The 534-record group-0x12 cue player for the current list.</summary>
    Field
}
