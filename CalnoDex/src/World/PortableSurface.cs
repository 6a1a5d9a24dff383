/*
 * Describes one drawable surface as plain data: vertex streams, an index list and material
 * settings for blending, culling, fog, lighting, reflection and morphs. Every member is init-only,
 * so values are fixed once an object initializer finishes. Most members have defaults: empty
 * arrays and strings, opacity 1, mipmapped, fogged, depth cued and back culling.
 */
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.World;

public sealed class PortableSurface
{
    /// <summary>
    /// The vertex and index arrays default to empty arrays, so a surface built without them has
    /// lengths of zero rather than null.
    /// </summary>
    public Vector3[] Positions { get; init; } = [];
    public Vector3[] Normals { get; init; } = [];
    public Vector2[] Uvs { get; init; } = [];
    public Rgba32[] Colours { get; init; } = [];
    public int[] Bones { get; init; } = [];
    public float[] Weights { get; init; } = [];
    public int[] Indices { get; init; } = [];
    public string TextureName { get; init; } = "";
    public string Blend { get; init; } = "mix";
    public float Opacity { get; init; } = 1;
    public bool Mipmapped { get; init; } = true;
    public bool Fogged { get; init; } = true;
    public string Cull { get; init; } = "back";
    public bool DoubleSided { get; init; }
    public bool AlphaCutout { get; init; }
    public float? SoftEdge { get; init; }
    public bool Unlit { get; init; }
    public bool Unshaded { get; init; }
    public bool WrapU { get; init; }
    public bool WrapV { get; init; }
    /// <summary>A Field material's light-set name: only its matching points light the surface.</summary>
    public string LightSet { get; init; } = "";
    /// <summary>Whether vertex colours are depth cued (fogged) rather than passed flat.</summary>
    public bool DepthCue { get; init; } = true;
    /// <summary>A sprite surface's Field billboard rule (Y-only or full, empty for a fixed surface).</summary>
    public string Billboard { get; init; } = "";
    public Vector3[] LightNormals { get; init; } = [];
    public Vector3? LightDiffuse { get; init; }
    public Vector3? LightSpecular { get; init; }
    public bool LightSpecularOwn { get; init; }
    /// <summary>
    /// Specular power defaults to 2.
    /// </summary>
    public float LightSpecularPower { get; init; } = 2f;
    public Vector4? ReflectionWindow { get; init; }
    public float ReflectionStrength { get; init; }
    /// <summary>
    /// OrderCorners and FloatColours have no initializer, so they stay null unless set.
    /// </summary>
    public float[] OrderCorners { get; init; }
    public Vector4[] FloatColours { get; init; }
    public bool DisplayColours { get; init; }
    public IReadOnlyList<Vector3[]> Morphs { get; init; } = [];
    public PortableEnvironmentMap Environment { get; init; }
}
