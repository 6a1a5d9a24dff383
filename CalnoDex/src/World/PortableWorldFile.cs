/*
 * Declares data-only shapes for a world: an environment map of normals with origin, size and texel
 * grid, models whose surfaces may be grouped into flagged blocks, walk layers of vertices and
 * triangles, placed scene objects and field entrances. Nothing here validates the data, so any
 * integer that refers elsewhere, such as a scene object's ModelIndex, must be kept in range by
 * whoever fills these types.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoDex.World;

/// <summary>
/// The texel grid defaults to 128 by 128, and nothing here ties the length of Normals, Origin or
/// Size to it.
/// </summary>
public sealed record PortableEnvironmentMap(
    Vector3[] Normals,
    float[] Origin,
    float[] Size,
    int TexelWidth = 128,
    int TexelHeight = 128
);

public sealed class PortableModelBlock
{
    public IReadOnlyList<PortableSurface> Surfaces { get; init; } = Array.Empty<PortableSurface>();

    public int Flags { get; init; }
}

/// <summary>
/// Blocks may be null while Surfaces defaults to empty, so a model can hold surfaces directly, in
/// blocks, or neither.
/// </summary>
public sealed class PortableModel
{
    public IReadOnlyList<PortableModelBlock>? Blocks { get; init; }

    public string TexturePrefix { get; init; } = "";

    public IReadOnlyList<PortableSurface> Surfaces { get; init; } = Array.Empty<PortableSurface>();
}

/// <summary>
/// Walkable defaults to true only through the constructor; default(PortableWalkTriangle) has
/// Walkable false.
/// </summary>
public readonly record struct PortableWalkTriangle(
    int A,
    int B,
    int C,
    int NeighbourA,
    int NeighbourB,
    int NeighbourC,
    bool Walkable = true,
    int MaterialIndex = 0,
    int MaterialFlags = 0,
    int BlockedClasses = 0,
    int JumpBlockedClasses = 0,
    bool JumpUphill = false,
    int Flags = 0
);

public sealed class PortableWalkLayer
{
    public Vector3[] Vertices { get; init; } = Array.Empty<Vector3>();

    public PortableWalkTriangle[] Triangles { get; init; } = Array.Empty<PortableWalkTriangle>();

    public bool UnwalkableBlocks { get; init; }
}

/// <summary>
/// The defaults apply only through the constructor; default(PortableSceneObject) has Visible false
/// and Scale zero.
/// </summary>
public readonly record struct PortableSceneObject(
    string Id,
    int ModelIndex,
    Vector3 Position,
    Vector3 RotationRadians,
    Vector3 Scale,
    bool Visible = true,
    int Flags = 0,
    bool Sprite = false,
    bool Grounded = false,
    float SurfaceOffset = 0.0f,
    int? DepthMode = null
);

public readonly record struct PortableFieldEntrance(
    Vector3 Position,
    int Layer,
    int Camera,
    float Facing
);
