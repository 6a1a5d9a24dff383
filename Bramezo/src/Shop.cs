/*
 * Defines three immutable value types for shop gear, each holding a name, description, flags and
 * price plus its own stats; being record structs, two values compare equal when every field
 * matches.
 */
using System.Runtime.CompilerServices;

namespace Bramezo
{
    public readonly record struct GearArmour(
        string Name,
        string Description,
        uint Flags,
        int Price,
        int Defence,
        int EtherDefence);

    /// <summary>
    /// EtherAmp and Group default to zero, so constructor calls may leave off those two trailing
    /// arguments.
    /// </summary>
    public readonly record struct GearAccessory(
        string Name,
        string Description,
        uint Flags,
        int Price,
        int Weight,
        int Defence,
        int EtherDefence,
        int Fire,
        int Water,
        int Wind,
        int Earth,
        int Power,
        int Effect,
        int EffectValue,
        int Accuracy,
        int Duration,
        int EtherAmp = 0,
        int Group = 0);

    /// <summary>
    /// Class defaults to zero when a caller does not pass it.
    /// </summary>
    public readonly record struct GearWeapon(
        string Name,
        string Description,
        uint Flags,
        int Price,
        uint Compatibility,
        int PowerTrait,
        int Accuracy,
        int StatusChance,
        int StatusMask,
        int Class = 0);
}
