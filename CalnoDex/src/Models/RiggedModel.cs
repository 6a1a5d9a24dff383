/*
 * Defines the data of a bone-rigged model: bones with a parent index and rest position, surfaces
 * of vertices that each name one bone, and named animation clips whose per-bone tracks hold timed
 * position, rotation and scale keys. The lists are created empty and are filled after
 * construction.
 */
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.Models;

public readonly record struct RigBone(int Parent, Vector3 RestPosition);

public readonly record struct RigVertex(Vector3 Position, Vector2 UV, Vector4 Colour, int Bone);

public sealed class RigSurface
{
    public List<RigVertex> Vertices { get; } = new();
    public RigBlend Blend { get; init; }
    public bool TwoSided { get; init; }
    public bool VertexColours { get; init; }
    public RasterImage? Texture { get; init; }
    /// <summary>
    /// Defaults to one in every component, so a new surface has a neutral multiplier unless one is
    /// given.
    /// </summary>
    public Vector4 ColourMultiplier { get; init; } = Vector4.One;
}

public readonly record struct RigVectorKey(double Time, Vector3 Value);
public readonly record struct RigRotationKey(double Time, Quaternion Value);

public sealed class RigBoneTrack
{
    public int Bone { get; init; }
    public List<RigVectorKey> Positions { get; } = new();
    public List<RigRotationKey> Rotations { get; } = new();
    public List<RigVectorKey> Scales { get; } = new();
}

public sealed class RigClip
{
    public List<RigBoneTrack> Tracks { get; } = new();
    public double Length { get; init; }
    /// <summary>
    /// Loop and Movement can still be set after creation, unlike Length; Movement may be null.
    /// </summary>
    public bool Loop { get; set; }
    public List<Vector3>? Movement { get; set; }
}

public sealed class RiggedModel
{
    public List<RigBone> Bones { get; } = new();
    public List<RigSurface> Surfaces { get; } = new();
    public List<(string Name, RigClip Clip)> Animations { get; } = new();
    /// <summary>
    /// Defaults to the identity rotation and a scale of 1, so an unset model keeps its own
    /// orientation and size.
    /// </summary>
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public float Scale { get; init; } = 1f;
}
