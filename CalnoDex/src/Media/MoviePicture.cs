/*
 * Carries one picture's width, height and pixel bytes together as a value.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace CalnoDex.Media;

public readonly record struct MoviePicture(int Width, int Height, byte[] Rgb);
