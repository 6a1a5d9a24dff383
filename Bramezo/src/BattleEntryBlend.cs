namespace Bramezo;

// How the battle entry effect blends over the field picture.
public enum BattleEntryBlend : byte
{
    /// <summary>
    /// Opaque is zero, so a default blend covers the field without mixing.
    /// </summary>
    Opaque,
    Add,
    Average,
}
