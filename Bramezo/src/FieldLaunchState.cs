/*
 * Mutable airborne Gear-equip state; Animation starts at 3, other fields zero, null or false.
 */
namespace Bramezo;

/// <summary>The original airborne Gear-equip state.</summary>
public sealed class FieldLaunchState
{
    public short Enabled;
    public ushort Ticks;
    public ushort Animation = 3;
    public short Counter;
    public CharacterLaunch? Flight;
    public int Elapsed;
    public bool Restarted;
}
