using Godot;

namespace CalnoDex.World;

/// <summary>
/// One step of a rig pose chain: the pose target, the ticks the step takes (0 snaps), the
/// blend limit, whether the target is relative to the current pose, and the Euler order.
/// </summary>
public readonly record struct RigPoseStep(string Target, float Ticks, float Limit, bool Relative, EulerOrder Order);
