/*
 * Nine colour channels for an arena: top, bottom and terrain RGB bytes.
 */
namespace Bramezo.Battling;

public readonly record struct BattlingArenaColours(
    byte TopRed, byte TopGreen, byte TopBlue,
    byte BottomRed, byte BottomGreen, byte BottomBlue,
    byte TerrainRed, byte TerrainGreen, byte TerrainBlue);
