namespace Bramezo.Field;

/// <summary>
/// Transitions in one script window's warp lifecycle.
/// </summary>
public enum ScreenWarpChange
{
    /// <summary>
    /// Listed in lifecycle order: start, release, stop, free.
    /// </summary>
    Started,
    Releasing,
    Stopped,
    Freed
}
