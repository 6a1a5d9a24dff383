/*
 * Holds a mesh in plain containers: a model lists blocks, each block has a flags word and groups,
 * and each group keeps flat lists of doubles per vertex with its render settings.
 */
using System.Collections.Generic;

namespace Bramezo.Disc;

public sealed class MeshBlock
{
    public List<MeshGroup> Groups = new();
    public int Flags;
}

public sealed class MeshModel
{
    public List<MeshBlock> Blocks = new();
}

public sealed class MeshGroup
{
    // Flat xyz.
    public List<double> Vertices = new();
    public List<double> Normals = new();
    /// <summary>
    /// Counts whole xyz triples, so nine values give three vertices and a trailing partial triple
    /// is dropped.
    /// </summary>
    public int VertexCount => Vertices.Count / 3;
    public string Cull;
    public bool Unshaded;
    public bool DepthCued;
    /// <summary>
    /// Unlike the other lists, this one starts as null.
    /// </summary>
    public List<double> EnvironmentNormals;
    public bool MatrixLit;
    public string Texture = "";
    public List<double> Uv = new();
    public List<double> Colors = new();
    public List<List<double>> Morphs = new();
    public List<double> LightNormals = new();
    public List<double> OrderCorners = new();
    public double[] EnvironmentOrigin = new double[2];
    public double[] EnvironmentSize = [1, 1];
    public List<(int Face, int Primitive, double Enables)> PacketCorners = new();
    public string Blend = "opaque";
    public double Opacity = 1;
}
