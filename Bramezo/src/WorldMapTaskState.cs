namespace Bramezo;

/// <summary>
/// The state half of a cutscene task slot, as the slot loop reads it: 0 runs the task's Init, 1
/// its Update, and 2 counts the slot's Wait down before Update resumes. Any other state keeps the
/// slot but is skipped.
/// </summary>
public enum WorldMapTaskState : short
{
    Init,
    Update,
    Wait,
}
