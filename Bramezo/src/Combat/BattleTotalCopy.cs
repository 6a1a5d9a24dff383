/*
 * One displayed total: value, life, step, scale, angle, colour, ordering and active flag.
 */
namespace Bramezo.Combat;

public struct BattleTotalCopy
{
    public int Value, Life, Step, Scale;
    public ushort Angle;
    public byte Red, Green, Blue;
    public long Order;
    public bool Active;
    public int CountWindow;
}
