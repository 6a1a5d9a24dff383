/*
 * Aim target kinds, plus completion callbacks for actor animations and conditions; each callback
 * takes a presentation receipt by readonly reference and reports how it ended.
 */
namespace CalnoDex.World;

public enum ActorAimKind : byte { Point, Actor, MotionDestination }

public delegate void ActorAnimationCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    ActorAnimationEnd ending);

public delegate void ActorConditionCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    in ActorConditionResult result);

public enum ActorAnimationEnd : byte { Finished, Interrupted, Removed }
public enum ActorConditionEnd : byte { Satisfied, Removed }
