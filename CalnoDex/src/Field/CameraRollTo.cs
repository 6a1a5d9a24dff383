/*
 * Immutable field command holding a target roll angle, direction, easing and frame count.
 */
using CalnoDex.World;

namespace CalnoDex.Field;

public sealed record CameraRollTo(
    float Angle,
    int Direction,
    int Ease,
    float Frames)
    : FieldCommand;
