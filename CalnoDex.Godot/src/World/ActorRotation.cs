using CalnoDex.Flow;

namespace CalnoDex.World;

/// <summary>
/// A timed turn of an actor's node about Y (a door swing): from From to To radians over Ticks
/// actor ticks starting at StartTick, with the receipt and callback that report how it ended.
/// </summary>
public readonly record struct ActorRotation(
    float From,
    float To,
    int StartTick,
    int Ticks,
    PresentationReceipt? Receipt,
    ActorRotationCompletion? Completed);
