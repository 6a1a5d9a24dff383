using Godot;

namespace CalnoDex.World;

/// <summary>
/// An actor held at an offset from another actor's anchor (its node or a named rig anchor),
/// optionally based on a third actor's position and on drawing anchors, on the axes given.
/// Depth orders attachments so that a target is placed before what follows it. The state is
/// preallocated per actor and reused; empty names mean no link.
/// </summary>
public sealed class ActorAttachment
{
    public string Actor { get; init; } = "";
    public string Target = "";
    public string PositionActor = "";
    public string AnchorName = "";
    public Node3D? Anchor;
    public Vector3 Offset;
    public PositionAxes Axes = PositionAxes.Xyz;
    public int TargetDrawingAnchor = -1;
    public int SubjectDrawingAnchor = -1;
    public int Depth;
}
