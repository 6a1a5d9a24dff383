/*
 * Immutable record of a disc, a phase label and done-versus-total counts.
 */
namespace Bramezo.Disc;
public readonly record struct BramezoDiscProgress(int Disc, string Phase, long Done, long Total);
