/*
 * One projectile slot's state: current and previous positions, velocity and direction, byte
 * Active, Speed, Behaviour and Mode fields, and owner, power, homing and life values.
 */
namespace Bramezo.Battling;

/// <summary>A projectile slot, <c>0x5C</c> bytes, array at <c>0x801F83A4</c>.</summary>
public struct BattlingProjectile
{
    public BattlingVector Position;
    public BattlingVector Previous;
    public BattlingDirection Velocity;
    public BattlingDirection Direction;
    public short DirectionPad;
    public byte Active;
    public byte Speed;
    public byte Behaviour;
    public byte Mode;
    public int Distance;
    public int Owner;
    public short Power;
    public short Homing;
    public short Life;
}
