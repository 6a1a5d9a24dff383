/*
 * Completion callback and end reasons for actor travel, including Blocked.
 */
namespace CalnoDex.World;

public delegate void ActorTravelCompletion(
    in CalnoDex.Flow.PresentationReceipt receipt,
    ActorTravelEnd ending);

public enum ActorTravelEnd : byte
    { Arrived, Interrupted, Removed, Blocked }
