namespace Bramezo;

// The transition effect that leads from the field into a battle.
public enum BattleEntryMode : byte
{
    /// <summary>
    /// Encounter is zero and is the default entry effect.
    /// </summary>
    Encounter,
    Zoom,
    Bulge,
    Ripple,
    Fade,
    Scripted,
    /// <summary>
    /// The launched-pieces entry that fills the entry buffer; it lies past the six modes a script
    /// register or the sound table take.
    /// </summary>
    Fire,
}
