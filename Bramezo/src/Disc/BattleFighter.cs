/*
 * Pairs a character and gear value with a mounted flag.
 */
namespace Bramezo.Disc;

public readonly record struct BattleFighter(int Character, int Gear, bool Mounted);
