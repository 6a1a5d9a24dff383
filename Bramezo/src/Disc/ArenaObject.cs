namespace Bramezo.Disc;

/// <summary>
/// One scene-level field model placed in the arena world. Id is its 0xAC
/// obj[6]; Model indexes (mod ModelNumber) the standalone field bundle and
/// the texture-pack index; Position is its physical (X, Y remapped to
/// (X, 0 - Y, Z)) anchor; Mode 70 adds its own spin.
/// </summary>
public sealed record ArenaObject(int Id, int Model, double[] Position, int Mode);
