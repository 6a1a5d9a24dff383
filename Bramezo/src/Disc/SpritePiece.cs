namespace Bramezo.Disc;

/// <summary>One image piece of a frame, placed at its position and tagged
/// with the subgroup (layer) it belongs to.</summary>
public sealed record SpritePiece(int X, int Y, RgbaImage Image, int Subgroup);
