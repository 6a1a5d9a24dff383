namespace Bramezo.Battle;

// Which ticker drives a battle effect task.
public enum BattleEffectTicker : byte
{
    /// <summary>
    /// Sprite is zero, so a zero-initialised field of this type reads as Sprite.
    /// </summary>
    Sprite,
    EndsWithProgram,
    CameraController,
    ModuleDrawing,
    Orbit,
    /// <summary>A slot body drawn by the body routine (800bab0c) rather than as sprite pieces.</summary>
    Body,
}
