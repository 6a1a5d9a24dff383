/*
 * Completion callback and end reasons for actor rotation animations.
 */
namespace CalnoDex.World;

public delegate void ActorRotationCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    ActorRotationEnd ending);

public enum ActorRotationEnd : byte { Finished, Interrupted, Removed }
