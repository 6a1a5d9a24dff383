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
}
