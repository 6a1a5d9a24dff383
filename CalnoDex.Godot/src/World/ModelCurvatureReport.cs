using System.Buffers;
using System.Runtime.CompilerServices;
using Godot;

namespace CalnoDex.World;

/// <summary>One source-backed smooth profile and the vertices Blender may retarget.</summary>
public sealed record CurvedProfile(Vector3 Center, Vector3 Normal, float Radius,
    float SegmentTurn, CurvedProfileKind Kind, bool Closed,
    int[] Vertices, (int A, int B)[] Edges);

/// <summary>Diagnostics returned by <see cref="ModelCurvature.Classify"/>.</summary>
public sealed class ModelCurvatureReport
{
    /// <summary>Faces passing the cheap generated/adjacent prefilter.</summary>
    public int EligibleFaces;
    /// <summary>Faces whose adjacent region fit a circular profile.</summary>
    public int CurvedFaces;
    /// <summary>Faces submitted to the ground probes.</summary>
    public int GroundFaces;
    /// <summary>Largest angle between adjacent emitted segments.</summary>
    public float MaxSegmentTurn;

    /// <summary>Circular localised recoveries.</summary>
    public readonly List<CurvedProfile> Profiles = new();
    /// <summary>Structurally exact enclosed profiles, such as box boundaries.</summary>
    public readonly List<CurvedProfile> Enclosures = new();
    /// <summary>Component index data of the model.</summary>
    public int[] Component = Array.Empty<int>();
    /// <summary>Whether the Blender Subdivision Surface modifier should request refinement.</summary>
    public bool Curved => Profiles.Count > 0;

    /// <summary>Subdivision passes required by MaxSegmentTurn.</summary>
    public int Subdivisions => MaxSegmentTurn <= 0f ? 0
        : Math.Clamp((int)Math.Ceiling(Math.Log2(MaxSegmentTurn / 7.5f)), 1, 3);

    /// <summary>Reason, per face, a circular recovery was rejected.</summary>
    public readonly List<ExactReason> Components = new();
}
