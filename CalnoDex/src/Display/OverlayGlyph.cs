/*
 * One glyph: an integer source rectangle within the atlas given to SetBitmapGlyphs, a float
 * destination position and a tint.
 */
using CalnoDex.Imaging;

namespace CalnoDex.Display;
public readonly record struct OverlayGlyph(
    int SrcX, int SrcY, int SrcWidth, int SrcHeight,
    float DestX, float DestY, Rgba32 Tint);
