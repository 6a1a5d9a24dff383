using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A rig's blend from its live pose into a sampled target pose: the nodes it moves, their start
/// and target transforms and Euler angles, how long it takes and how far it runs (Limit), in
/// which Euler order, whether the target is relative to the start, and whether the clip resumes
/// afterwards. The buffers belong to the rig and only ever grow.
/// </summary>
public sealed class RigPoseTransition
{
    public Node3D[] Nodes = Array.Empty<Node3D>();
    public Transform3D[] Start = Array.Empty<Transform3D>();
    public Transform3D[] Target = Array.Empty<Transform3D>();
    public Vector3[] Angles = Array.Empty<Vector3>();
    public Vector3[] Destination = Array.Empty<Vector3>();
    public float Duration;
    public float Limit;
    public float Elapsed;
    public EulerOrder Order = EulerOrder.Xyz;
    public bool Relative;
    public bool ResumeClip;
}
