using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>A character's sprite sheet as the renderer consumes it: the
/// assembled VRAM, where the sheet sits in it, an optional page map and an
/// optional CLUT position.</summary>
public sealed record SpriteSheet(
    PsxVram Vram,
    (int X, int Y) Origin,
    IReadOnlyDictionary<int, (int 大, int 小)>? Pages = null,
    (int 大, int 小)? Clut = null);
