namespace Bramezo.Combat;

/// <summary>One nonzero VDF glyph from SLUS_008.67's party-window wheel: family
/// base plus `(StatusAnimation >> 6) + StatusToggle * glyphs_per_4bpp_sprite`.
/// Shade 0 is default, 1 is black, 2 is the highlighted light gray.</summary>
public readonly record struct PartyWindowGlyph(int Glyph, int X, int Y, int Shade);
