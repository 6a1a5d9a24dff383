namespace Bramezo.Disc;

/// <summary>
/// The cue kinds the field sprite loader accepts (8000649C-800069B0).
/// Every other value is a validation failure, not an extension point.
/// </summary>
public enum SpriteCueKind : byte
{
    Marker = 0,
    Offset = 1,
    Tint = 2,
    ResetFacing = 3,
    Control = 4,
    SpawnChild = 5,
    /// <summary>Cue wire value 6: release every entity the sprite slot owns
    /// (table-dispatched at 0x80061B70).</summary>
    ClearOwned = 6,
    /// <summary>
    /// Values 0-7 are dense; anything from 8 up fails validation.
    /// </summary>
    Upload = 7
}
