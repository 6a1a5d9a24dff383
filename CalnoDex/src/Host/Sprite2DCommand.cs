/*
 * Value record for one 2D sprite draw: texture, image, destination, optional source region, alpha
 * defaulting to 1, additive flag.
 */
using System.Numerics;

using CalnoDex.Imaging;

namespace CalnoDex.Host;

public readonly record struct Sprite2DCommand(
    string TextureId,
    RasterImage Image,
    Vector2 DstPos,
    Vector2 DstSize,
    Vector2? SrcPos = null,
    Vector2? SrcSize = null,
    float Alpha = 1f,
    bool Additive = false);
