/*
 * Immutable value describing one glyph: texture source, size, position, palette, page and flips.
 */
using System;
using Bramezo.Disc;
namespace Bramezo.Menu;
public readonly record struct GlyphPiece(int U, int V, int Width, int Height, int X, int Y, int Flags, int Depth, int ClutX, int ClutY, int PageX, int PageY, bool FlipX, bool FlipY);
