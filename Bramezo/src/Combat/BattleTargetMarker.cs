/*
 * State of one target marker: visibility, age, tick, and three double display values.
 */
namespace Bramezo.Combat;

public struct BattleTargetMarker
{
    public bool Visible;
    public uint Age;
    public long Tick;
    public double Height, Angle, Brightness;
}
