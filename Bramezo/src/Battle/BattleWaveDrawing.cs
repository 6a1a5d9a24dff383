/*
 * Holds the parameters of a sine motion on a module sprite; each Tick grows Phase by Speed, and
 * the drawing never finishes on its own.
 */
namespace Bramezo.Battle;

/// <summary>Drawing-phase sine motion of a module sprite (module 63).
/// Tick advances the phase by Speed.</summary>
public sealed class BattleWaveDrawing : BattleModuleDrawing
{
    public readonly BattleEffectTask Sprite;
    /// <summary>相位不封顶。</summary>
    public int Phase;
    /// <summary>
    /// Amplitude, AmplitudeStep, PhaseStep and PhaseStepGrowth are fixed at construction, and
    /// nothing here advances them.
    /// </summary>
    public readonly int Amplitude;
    public readonly int AmplitudeStep;
    public readonly int PhaseStep;
    public readonly int PhaseStepGrowth;
    public readonly int Speed;

    public BattleWaveDrawing(BattleEffectTask sprite, int phase, int amplitude,
        int amplitudeStep, int phaseStep, int phaseStepGrowth, int speed)
    {
        Sprite = sprite;
        Phase = phase;
        Amplitude = amplitude;
        AmplitudeStep = amplitudeStep;
        PhaseStep = phaseStep;
        PhaseStepGrowth = phaseStepGrowth;
        Speed = speed;
    }

    /// <summary>
    /// Always returns false, so only an outside owner can end this drawing.
    /// </summary>
    public override bool Tick() { Phase += Speed; return false; }
}
