/*
 * One defocus quad for SetDefocusQuads: a float rectangle, a Vector4 UV window and a tint.
 */
using System.Numerics;

namespace CalnoDex.Display;
public readonly record struct OverlayQuad(
    float X, float Y, float Width, float Height,
    Vector4 UvWindow, CalnoDex.Imaging.Rgba32 Tint);
