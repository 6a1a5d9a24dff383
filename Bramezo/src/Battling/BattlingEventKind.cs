namespace Bramezo.Battling;

/// <summary>Per-tick events entry kinds, field handlers at
/// <c>0x80077274-0x800772DC</c>.
/// <c>FUN_8001AF64</c>.</summary>
public enum BattlingEventKind : byte
{
    /// <summary>
    /// Byte-backed; six dense kinds from 0 to 5, one per field handler.
    /// </summary>
    Hit = 0,
    Sounds = 1,
    Effect = 2,
    Snap = 3,
    HidePart = 4,
    ShowPart = 5,
}
