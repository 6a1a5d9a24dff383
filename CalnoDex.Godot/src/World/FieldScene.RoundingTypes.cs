/*
 * Declares the private data shapes FieldScene uses when rounding model surfaces. A RoundingJob
 * carries a model's inputs (scale, key, surface sources, materials) together with its outputs
 * (curvature report, error result, per-surface arrays).
 */
using Godot;
using System.Threading.Channels;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    private readonly record struct ModelOrderCorners(
        Vector4 A, Vector4 B, Vector4 C);
    /// <summary>
    /// Tube defaults to -1 and Band to false whenever a caller omits them.
    /// </summary>
    private readonly record struct ModelTriangle(
        ModelCorner A, ModelCorner B, ModelCorner C,
        int Surface, bool Refine, int Tube = -1, bool Band = false);
    private sealed class RoundingJob
    {
        public int Model;
        public int Surfaces;
        public float Scale;
        /// <summary>
        /// Key starts as an empty string, so it is never null, while Previous starts null.
        /// </summary>
        public string Key = "";
        public string Previous;
        public bool Restore;
        public SurfaceSource[] Sources;
        public Material[] Materials;
        public ModelCurvatureReport Report;
        public Error Result;
        public SurfaceArrays[] Arrays;
    }
    /// <summary>
    /// Lights and Order default to null, so code reading them must allow for their absence.
    /// </summary>
    private sealed record SurfaceArrays(
        Vector3[] Vertices, Vector3[] Normals, Vector2[] Uvs, Color[] Colors,
        float[] Lights = null, float[] Order = null);
    private sealed record SurfaceSource(
        Vector3[] Vertices, Vector2[] Uvs, Color[] Colors, int[] Indices,
        bool Shape, float[] Lights = null, float[] Order = null);
    /// <summary>
    /// As a readonly record struct, two variants with equal fields compare equal and hash alike, so
    /// it can serve as a dictionary key.
    /// </summary>
    private readonly record struct OrderedVariant(
        BaseMaterial3D.BlendModeEnum Blend,
        BaseMaterial3D.CullModeEnum Cull,
        BaseMaterial3D.DepthDrawModeEnum Depth,
        BaseMaterial3D.TextureFilterEnum Filter, bool Repeat,
        BaseMaterial3D.TransparencyEnum Cut, bool Lit,
        BaseMaterial3D.BillboardModeEnum Billboard,
        bool BillboardKeepScale, VertexColour Colour);
}
