/*
 * Holds eight integer fields of one hit part as an immutable record struct with value equality.
 */
namespace Bramezo.Combat;

public readonly record struct HitPart(int X, int Y, int U, int V, int Width, int Height,
    int Page, int Clut);
