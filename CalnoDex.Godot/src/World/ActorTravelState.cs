using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

/// <summary>
/// One actor's travel: a timed move from Start to Destination over Ticks presentation ticks
/// from StartTick (raised by Arc at mid-travel), a follow of another actor, or an approach at
/// Speed until within StopRadius. Blocked ticks count how long an approach has not advanced.
/// The receipt and completion report how the travel ended.
/// </summary>
public sealed class ActorTravelState
{
    public ActorTravelState(string actor) => Actor = actor;

    public string Actor { get; }

    public Vector3 Start;
    public Vector3 Destination;
    public int StartTick;
    /// <summary>Length of a move, or a follow's budget; -1 means no budget.</summary>
    public int Ticks;
    public float Arc;

    /// <summary>The actor followed, or null when not following.</summary>
    public string? Follow;

    public bool Approach;
    public float Speed;
    public float StopRadius;
    public int BlockedLimit;
    public int BlockedTicks;
    public Vector3 PreviousPosition;
    public float PositionQuantum;

    public bool FollowSurface;
    public float? ArrivalFacing;
    public bool HideOnArrival;

    public PresentationReceipt? Receipt;
    public ActorTravelCompletion? Completion;

    /// <summary>Starts a timed move, clearing any follow, approach, arc or arrival settings.</summary>
    public void Move(Vector3 from, Vector3 to, int tick, int ticks)
    {
        Start = from;
        Destination = to;
        StartTick = tick;
        Ticks = ticks;
        Follow = null;
        Approach = false;
        Arc = 0f;
        ArrivalFacing = null;
        HideOnArrival = false;
        FollowSurface = false;
        BlockedTicks = 0;
        PreviousPosition = from;
    }

    /// <summary>Starts following <paramref name="target"/> for <paramref name="ticks"/> ticks (-1 for no budget).</summary>
    public void FollowActor(string target, int tick, int ticks)
    {
        Follow = target;
        StartTick = tick;
        Ticks = ticks;
        Approach = false;
        Arc = 0f;
        ArrivalFacing = null;
        HideOnArrival = false;
        BlockedTicks = 0;
    }
}
