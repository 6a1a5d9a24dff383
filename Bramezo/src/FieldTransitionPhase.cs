namespace Bramezo;

// Shared motion of the city, tower and ship transitions: idle, approaching
// the target, and ready once the target is reached. PsxSetCameraPos is only
// the frame applier.
public enum FieldTransitionPhase : byte
{
    /// <summary>
    /// Idle is zero, so a default phase does not move.
    /// </summary>
    Idle,
    Approaching,
    Ready,
}
