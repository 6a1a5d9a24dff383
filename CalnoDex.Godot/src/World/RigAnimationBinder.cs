/*
 * Completion callback and end reasons for rig animations.
 */
namespace CalnoDex.World;

public delegate void RigCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    RigAnimationEnd ending);

public enum RigAnimationEnd : byte { Finished, Interrupted, Removed }
