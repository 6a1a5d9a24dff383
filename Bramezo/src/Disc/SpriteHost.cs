namespace Bramezo.Disc;

/// <summary>
/// Which slot table a sprite request targets. Field is <c>0x80062DA8</c>,
/// battle is <c>0x80062DC0</c> (dispatched at 0x80021A04, entries 80021A2E /
/// 80021A42).
/// </summary>
public enum SpriteHost : byte
{
    /// <summary>
    /// Field is zero, so it is the default host for a request.
    /// </summary>
    Field = 0,
    Battle = 1
}
