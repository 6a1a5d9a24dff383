using CalnoDex.Flow;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A wait on the distance from an actor to another actor (Target), to a point (Position) or to
/// its motion destination, measured on the axes given every Period ticks, rounded to Quantum,
/// until it meets the threshold (or, with OrIncreasing, starts growing).
/// </summary>
public readonly record struct ActorDistanceCondition(
    ThresholdCondition Threshold,
    string? Target = null,
    Vector3? Position = null,
    bool MotionDestination = false,
    PositionAxes Axes = PositionAxes.Xyz,
    int Period = 1,
    float Quantum = 0f,
    bool OrIncreasing = false);
