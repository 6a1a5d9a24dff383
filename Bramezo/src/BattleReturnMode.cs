namespace Bramezo;

// How the field comes back after a battle.
public enum BattleReturnMode : byte
{
    /// <summary>
    /// Reveal is zero and is the default return.
    /// </summary>
    Reveal,
    BrightnessRamp,
}
