/*
 * Rig wait modes, node channels, curve kinds with fixed values, and per-track timeline state.
 */
namespace CalnoDex.World;

using Godot;

public enum RigWaitMode : byte { Clip, Blend }
public enum RigNodeChannel : byte { Position, Scale, Rotation }
public enum RigNodeCurve : byte
{
    Linear = 0,
    Approach = 1,
    Accelerate = 2
}

/// <summary>
/// A mutable struct, so copies never share updates.
/// </summary>
internal struct RigNodeTrackState
{
    public Vector3 Value;
    public Vector3 Rate;
    public Vector3 Change;
    public int Step;
    public bool Held;
    public bool Restarted;
}
