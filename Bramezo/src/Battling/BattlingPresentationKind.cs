/*
 * Byte-backed kinds of queued presentation request, numbered explicitly 0 to 9 so stored values
 * stay stable.
 */
namespace Bramezo.Battling;

/// <summary>Kinds of queued presentation request.</summary>
public enum BattlingPresentationKind : byte
{
    Sound = 0,
    GearSound = 1,
    StopGearSound = 2,
    Effect = 3,
    Rumble = 4,
    GearCue = 5,
    Part = 6,
    Announce = 7,
    StopSounds = 8,
    MusicVolume = 9,
}
