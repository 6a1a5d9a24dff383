namespace Bramezo;

// A character's deathblow list row state (overlay 7 foot 0x800b07c8 answers
// the menu.json readiness probe from the per-member set table the sprite
// skill learning keeps, overlay 1 foot 0x8006bd0c): kept in the detail
// command menu's row 4, shown blank until the set table knows the skill, or
// not kept at all until it does.
public enum DeathblowRowState : byte
{
    /// <summary>
    /// Hidden is zero, so a default row state is not kept in the command menu.
    /// </summary>
    Hidden,
    Learned,
    Learning,
}
