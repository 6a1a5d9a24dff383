using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// One rig bank of an actor: the node that holds the bank's scene and its animation player,
/// with the clips, pose nodes and anchors resolved from it, the requests prepared for it, and the
/// per-rig playback state (sequence, pose transition, root motion, node tracks, ribbons).
/// </summary>
public partial class RigInstance : Node3D
{
    public string Actor { get; init; } = "";
    public string Bank { get; init; } = "";
    public AnimationPlayer Player { get; init; } = null!;
    /// <summary>The bank's scene and its transform when it was prepared.</summary>
    public Node3D Model = null!;
    public Transform3D ModelRest = Transform3D.Identity;

    /// <summary>Named programs the bank offers; prepared with the bank.</summary>
    public IReadOnlyDictionary<string, RigAnimation> Programs { get; set; } = new Dictionary<string, RigAnimation>();
    /// <summary>Requests checked and cached for this rig.</summary>
    public readonly HashSet<RigAnimation> Animations = new();
    public readonly Dictionary<StringName, Animation> Clips = new();
    public readonly Dictionary<string, Node3D[]> PoseNodes = new();
    public readonly Dictionary<string, Node3D> Anchors = new();
    public readonly HashSet<StandardMaterial3D> Materials = new();

    public RigAnimation? Queued;
    public readonly RigSequence Sequence = new() { Clips = Array.Empty<StringName>() };
    public readonly RigPoseTransition Pose = new();
    public readonly RigRootMotionState Motion = new();
    public readonly List<RigNodeTrack> NodeTracks = new();
    public RigRibbon?[] Ribbons = Array.Empty<RigRibbon?>();

    /// <summary>While set, the animation turns the actor through HeadingNode (plus HeadingOffset).</summary>
    public bool AnimationOwnsHeading;
    public Node3D? HeadingNode;
    public float HeadingOffset;
    public bool FollowTerrain;

    /// <summary>The top of the rig's drawn geometry above its origin, 0 when it draws nothing.</summary>
    public float CurrentDrawingHeight
    {
        get
        {
            float top = 0f;
            if (!GodotObject.IsInstanceValid(Model)) return top;
            Transform3D inverse = GlobalTransform.AffineInverse();
            foreach (Node child in Model.FindChildren("*", nameof(VisualInstance3D), true, false))
            {
                if (child is not VisualInstance3D visual || !visual.IsVisibleInTree()) continue;
                Aabb bounds = inverse * visual.GlobalTransform * visual.GetAabb();
                top = Math.Max(top, bounds.End.Y);
            }
            return top;
        }
    }
}
