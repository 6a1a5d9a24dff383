namespace CalnoDex.PS1;

/// <summary>The primitive shapes a TMD record carries.</summary>
public enum TmdPrimitiveKind
{
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 names no kind.
    /// </summary>
    Polygon = 1,
    Line,
    Sprite,
}
