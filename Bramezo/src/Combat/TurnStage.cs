/*
 * Byte-backed turn stages, numbered implicitly from Start 0 to FollowUp 13.
 */
namespace Bramezo.Combat;

public enum TurnStage : byte
{
    Start,
    Initialized,
    Check,
    Time,
    Selected,
    Status,
    Active,
    PostWait,
    Post,
    Finish,
    Reloaded,
    Finished,
    Poses,
    FollowUp
}
