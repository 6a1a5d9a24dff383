/*
 * Unsigned physical and ether experience amounts plus an eligibility flag.
 */
namespace Bramezo.Combat;

public struct ExperienceAward { public uint Physical, Ether; public bool Eligible; }
