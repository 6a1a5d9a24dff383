/*
 * Immutable value for one filled circle, supplied in lists to SetCircles.
 */
using CalnoDex.Imaging;

namespace CalnoDex.Display;
public readonly record struct OverlayCircle(float X, float Y, float Radius, Rgba32 Colour);
