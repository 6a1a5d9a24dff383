using System;
using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>A frame assembled from its pieces, with the bounds it covers.</summary>
public sealed class SpriteFrame
{
    public required int Number { get; init; }
    public required int Left { get; init; }
    public required int Top { get; init; }
    public required RgbaImage Image { get; init; }
    public required IReadOnlyList<SpritePiece> Pieces { get; init; }

    public int SourceExtent { get; init; }
    public int SourceHeight { get; init; }

    public required (int X, int Y, int Read)[] Subgroups { get; init; }
    public IReadOnlyList<(int X, int Y, int W, int H)> Reads { get; init; } = Array.Empty<(int, int, int, int)>();

    public bool Empty => Pieces.Count == 0;

    /// The pieces whose subgroup bit is set in the mask, pasted in order.
    public RgbaImage Layer(int mask)
    {
        // Sized like the full frame, so layer images line up with it.
        var image = new RgbaImage(Image.Width, Image.Height);
        // C# wraps shift counts at 32, so subgroup 32 tests the same bit as 0.
        foreach (var piece in Pieces)
            if ((mask & (1 << piece.Subgroup)) != 0)
                image.PaintOpaque(piece.Image, piece.X - Left, piece.Y - Top);
        return image;
    }
}
