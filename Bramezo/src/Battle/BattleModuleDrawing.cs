namespace Bramezo.Battle;

/// <summary>
/// Module drawing contract — a drawing keeps its own frame cadence,
/// decoupled from the script cadence. Tick returns true to finish;
/// Draw emits this tick's primitives.
/// </summary>
public abstract class BattleModuleDrawing
{
    /// <summary>
    /// True ends the drawing; false keeps it for another tick.
    /// </summary>
    public abstract bool Tick();
    public virtual void Draw() {}
}
