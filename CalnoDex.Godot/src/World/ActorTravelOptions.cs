using Godot;

namespace CalnoDex.World;

/// <summary>
/// How an actor travels to a destination. Without HasHeight the actor keeps its own height; a
/// travel lasts Ticks, or distance over Speed (the actor's speed when null); MaxTicks truncates
/// it; GroundLayer snaps the destination onto that walk layer; Jump arcs it under gravity
/// (GravityPerTick, or the current animation's); FollowSurface defaults to !HasHeight.
/// ArrivalFacing turns the actor on arrival, and KeepFacing keeps its heading while travelling.
/// </summary>
public readonly record struct ActorTravelOptions(
    Vector3 Destination,
    bool HasHeight = false,
    float? Speed = null,
    int? Ticks = null,
    bool KeepFacing = false,
    float? ArrivalFacing = null,
    int? MaxTicks = null,
    int? GroundLayer = null,
    bool Jump = false,
    double? GravityPerTick = null,
    bool? FollowSurface = null,
    bool HideOnArrival = false,
    bool ShowOnStart = false);
