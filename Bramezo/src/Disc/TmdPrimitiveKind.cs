namespace Bramezo.Disc;

/// <summary>
/// The three TMD primitive kinds whose emitters the disc toolkit names.
/// Other codes exist in the wire format and are closed rather than invented.
/// </summary>
public enum TmdPrimitiveKind
{
    /// <summary>
    /// Starts at 1, so default(TmdPrimitiveKind) has no name.
    /// </summary>
    Polygon = 0x01,
    Line = 0x02,
    Sprite = 0x03
}
