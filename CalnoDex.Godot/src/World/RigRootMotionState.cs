using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Root motion played with a rig animation: per-sample deltas in the body's axes, the ticks per
/// sample, the sample reached, the heading offset of the body axes and whether it loops.
/// </summary>
public sealed class RigRootMotionState
{
    public Vector3[] Deltas = Array.Empty<Vector3>();
    public float Period = 1f;
    public int Phase;
    public float HeadingOffset;
    public bool Loop;
}
