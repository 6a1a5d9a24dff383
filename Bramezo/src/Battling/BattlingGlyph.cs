/*
 * Four bytes placing one glyph: its texture position and size.
 */
namespace Bramezo.Battling;

public readonly record struct BattlingGlyph(byte U, byte V, byte Width, byte Height);
