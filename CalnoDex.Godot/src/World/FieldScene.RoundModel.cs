/*
 * Replaces a model's mesh with a smoothed, subdivided copy, or puts the original mesh back when
 * subdivisions is zero. RoundModel checks the settings and, when circles are to be rounded, welds
 * the mesh and classifies it. BuildRounded then skips work if the committed copy was built with
 * the same settings key; otherwise it re-collects the geometry and passes it to RefineRounded and
 * CommitRounded. Collect runs Gather, which reads triangle surfaces from the ArrayMesh or from
 * _modelSources, and then Weld, which merges corners at equal positions into shared vertices.
 * Restore removes the rounded copy, points primary views back at the source mesh and disposes the
 * copy.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace CalnoDex.World;

/// <summary>
/// Godot presentation adapter for the portable field scene contract.
/// </summary>
public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Returns InvalidParameter when the model index is out of range, subdivisions is outside 0..3,
    /// strength is outside [0,1], or maxDisplacement or the crease angle is out of range. Zero
    /// strength is accepted only together with roundCircles, because otherwise there would be
    /// nothing to do.
    /// </summary>
    public Error RoundModel(
        int model,
        int subdivisions = 2,
        float strength = 0.65f,
        float maxDisplacement = 0.2f,
        float creaseAngleDegrees = 65f,
        bool roundCircles = false
    )
    {
        if (
            model < 0
            || model >= ModelMeshes.Count
            || subdivisions is < 0 or > 3
            || !float.IsFinite(strength)
            || strength < 0f
            || strength > 1f
            || (strength == 0f && !roundCircles)
            || !float.IsFinite(maxDisplacement)
            || maxDisplacement <= 0f
            || !float.IsFinite(creaseAngleDegrees)
            || creaseAngleDegrees <= 0f
            || creaseAngleDegrees >= 90f
        )
            return Error.InvalidParameter;
        // Zero subdivisions restores the source mesh and returns Ok, even when no rounded copy
        // exists.
        if (subdivisions == 0)
        {
            Restore(model);
            return Error.Ok;
        }
        // The curvature report stays null unless circle rounding is requested.
        ModelCurvatureReport report = null;
        if (roundCircles)
        {
            var code = Collect(
                ModelMeshes[model],
                out var sharedPositions,
                out var classification,
                out var eligible
            );
            if (code != Error.Ok)
                return code;
            report = Classify(model, sharedPositions, classification, eligible);
            // When the classification finds no curvature and strength is zero, the method returns
            // Ok without touching any rounded copy that is already committed.
            if (!report.Curved && strength == 0f)
                return Error.Ok;
        }
        // The key joins every setting, for example "2:0.65:0.2:65:False" for the defaults under a
        // dot-decimal culture. An identical later call then returns early in BuildRounded.
        return BuildRounded(
            model,
            subdivisions,
            strength,
            maxDisplacement,
            creaseAngleDegrees,
            report,
            $"{subdivisions}:{strength}:{maxDisplacement}:{creaseAngleDegrees}:{roundCircles}"
        );
    }

    /// <summary>
    /// Does nothing when the model has no rounded entry. The entry is removed first, so a later
    /// BuildRounded cannot match the old key.
    /// </summary>
    private void Restore(int model)
    {
        if (!_roundedModels.Remove(model, out var previous))
            return;
        foreach (var view in _modelViews)
        {
            // Only primary views still showing the rounded copy are swapped back. Their depth-cue
            // and ordering state is released before the source mesh is reassigned.
            if (view.Primary && view.Node is MeshInstance3D mesh && mesh.Mesh == previous.Mesh)
            {
                ReleaseDepthCue(mesh);
                ReleaseOrdering(mesh);
                mesh.Mesh = ModelMeshes[model];
            }
        }
        // The light-normal entries for the copy are dropped and the copy is disposed only after no
        // view refers to it.
        _lightNormalSurfaces.RemoveAll(entry => entry.Mesh == previous.Mesh);
        previous.Mesh.Dispose();
    }

    /// <summary>
    /// True for a null material and for any material that is not a BaseMaterial3D. A BaseMaterial3D
    /// qualifies only when it is not billboarded and does not use alpha transparency.
    /// </summary>
    private static bool ShapeMaterial(Material material) =>
        material is not BaseMaterial3D or BaseMaterial3D { BillboardMode: BaseMaterial3D.BillboardModeEnum.Disabled, Transparency: not BaseMaterial3D.TransparencyEnum.Alpha };

    /// <summary>
    /// Blend shapes make the mesh Unavailable. A cached entry is reused only when its surface count
    /// still matches. On reuse, the Shape flag is recomputed from the current materials.
    /// </summary>
    private Error Gather(ArrayMesh source, out SurfaceSource[] surfaces)
    {
        surfaces = [];
        if (source.GetBlendShapeCount() != 0) return Error.Unavailable;
        var count = source.GetSurfaceCount();
        if (_modelSources.TryGetValue(source, out var cached) && cached.Length == count)
        {
            surfaces = new SurfaceSource[count];
            for (var surface = 0; surface < count; surface++)
                surfaces[surface] = cached[surface] with { Shape = ShapeMaterial(source.SurfaceGetMaterial(surface)) };
            return Error.Ok;
        }
        var gathered = new SurfaceSource[count];
        for (var surface = 0; surface < count; surface++)
        {
            // Non-triangle surfaces and skinned surfaces, meaning those with bone data, are
            // rejected as Unavailable.
            if (source.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Triangles) return Error.Unavailable;
            using var arrays = source.SurfaceGetArrays(surface);
            if (arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil) return Error.Unavailable;
            var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            // Missing UVs become zeroed UVs of the same length. Missing colors or indices stay
            // null, and a null index array means the surface is not indexed.
            var uvs = arrays[(int)Mesh.ArrayType.TexUV].VariantType == Variant.Type.Nil ? new Vector2[positions.Length] : arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            var colors = arrays[(int)Mesh.ArrayType.Color].VariantType == Variant.Type.Nil ? null : arrays[(int)Mesh.ArrayType.Color].AsColorArray();
            var indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil ? null : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Custom0 holds three floats per vertex.
            var customVectors = (source.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatCustom0) != 0 ? arrays[(int)Mesh.ArrayType.Custom0].AsFloat32Array() : null;
            if (customVectors != null && customVectors.Length != positions.Length * 3)
                return Error.InvalidData;
            float[] orderCorners = null;
            // Custom1 to Custom3 are read only when the Custom3 format flag is set. Each holds
            // four floats per vertex, and they are interleaved into twelve floats per vertex. For
            // example, vertex 2 gets first at 24..27, second at 28..31 and third at 32..35.
            if ((source.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatCustom3) != 0)
            {
                var first = arrays[(int)Mesh.ArrayType.Custom1].AsFloat32Array();
                var second = arrays[(int)Mesh.ArrayType.Custom2].AsFloat32Array();
                var third = arrays[(int)Mesh.ArrayType.Custom3].AsFloat32Array();
                if (first.Length != positions.Length * 4 || second.Length != first.Length || third.Length != first.Length)
                    return Error.InvalidData;
                orderCorners = new float[positions.Length * 12];
                for (var vertex = 0; vertex < positions.Length; vertex++)
                {
                    for (var component = 0; component < 4; component++)
                    {
                        orderCorners[vertex * 12 + component] = first[vertex * 4 + component];
                        orderCorners[vertex * 12 + 4 + component] = second[vertex * 4 + component];
                        orderCorners[vertex * 12 + 8 + component] = third[vertex * 4 + component];
                    }
                }
            }
            gathered[surface] = new SurfaceSource(positions, uvs, colors, indices, ShapeMaterial(source.SurfaceGetMaterial(surface)), customVectors, orderCorners);
        }
        surfaces = gathered;
        return Error.Ok;
    }

    /// <summary>
    /// Welds by exact position equality across all surfaces, so corners in different surfaces can
    /// share a vertex. Each corner keeps its own UV, color and custom data, and its normal starts
    /// as zero. The eligible list stays parallel to triangles.
    /// </summary>
    private static Error Weld(
        SurfaceSource[] surfaces,
        out List<Vector3> positions,
        out List<ModelTriangle> triangles,
        out List<bool> eligible
    )
    {
        positions = []; triangles = []; eligible = [];
        var remap = new Dictionary<Vector3, int>();
        for (var source = 0; source < surfaces.Length; source++)
        {
            var (sourcePositions, uvs, colors, indices, shape, customVectors, orderCorners) = surfaces[source];
            // The lengths are checked again so that the per-vertex indexing below stays in range.
            if ((customVectors != null && customVectors.Length != sourcePositions.Length * 3)
                || (orderCorners != null && orderCorners.Length != sourcePositions.Length * 12))
                return Error.InvalidData;
            var vertexCount = indices?.Length ?? sourcePositions.Length;
            if (vertexCount % 3 != 0 || uvs.Length != sourcePositions.Length ||
                (colors != null && colors.Length != sourcePositions.Length))
                return Error.InvalidData;
            var source3 = new ModelCorner[3];
            for (var cornerIndex = 0; cornerIndex < vertexCount; cornerIndex++)
            {
                var sourceVertex = indices is null ? cornerIndex : indices[cornerIndex];
                // The uint cast also catches negative indices.
                if ((uint)sourceVertex >= sourcePositions.Length ||
                    !sourcePositions[sourceVertex].IsFinite() || !uvs[sourceVertex].IsFinite())
                    return Error.InvalidData;
                if (!remap.TryGetValue(sourcePositions[sourceVertex], out var shared))
                {
                    shared = positions.Count; remap.Add(sourcePositions[sourceVertex], shared);
                    positions.Add(sourcePositions[sourceVertex]);
                }
                var order = orderCorners == null
                    ? default
                    : new ModelOrderCorners(
                        new Vector4(orderCorners[sourceVertex * 12], orderCorners[sourceVertex * 12 + 1], orderCorners[sourceVertex * 12 + 2], orderCorners[sourceVertex * 12 + 3]),
                        new Vector4(orderCorners[sourceVertex * 12 + 4], orderCorners[sourceVertex * 12 + 5], orderCorners[sourceVertex * 12 + 6], orderCorners[sourceVertex * 12 + 7]),
                        new Vector4(orderCorners[sourceVertex * 12 + 8], orderCorners[sourceVertex * 12 + 9], orderCorners[sourceVertex * 12 + 10], orderCorners[sourceVertex * 12 + 11])
                    );
                // The three-slot buffer is reused for every triangle. A triangle is emitted once
                // its third slot, cornerIndex % 3 == 2, is filled.
                source3[cornerIndex % 3] = new ModelCorner(
                    shared, uvs[sourceVertex],
                    colors is null ? Colors.White : colors[sourceVertex],
                    Vector3.Zero,
                    customVectors is null ? Vector3.Zero : new Vector3(customVectors[sourceVertex * 3], customVectors[sourceVertex * 3 + 1], customVectors[sourceVertex * 3 + 2]),
                    order
                );
                if (cornerIndex % 3 != 2) continue;
                triangles.Add(new ModelTriangle(source3[0], source3[1], source3[2], source, true, -1, false));
                eligible.Add(shape);
            }
        }
        return Error.Ok;
    }

    /// <summary>
    /// The out lists start empty, so a Gather failure returns empty lists along with its error
    /// code.
    /// </summary>
    private Error Collect(
        ArrayMesh source,
        out List<Vector3> positions,
        out List<ModelTriangle> triangles,
        out List<bool> eligible
    )
    {
        positions = []; triangles = []; eligible = [];
        var code = Gather(source, out var surfaces);
        return code != Error.Ok ? code : Weld(surfaces, out positions, out triangles, out eligible);
    }

    /// <summary>
    /// Flips the second vector into the first vector's hemisphere before summing. For example,
    /// (1,0,0) and (-1,0,0) sum to (2,0,0), which normalizes to (1,0,0). A zero sum falls back to
    /// first.
    /// </summary>
    private static Vector3 Blend(Vector3 first, Vector3 second)
    {
        var sum = first + (first.Dot(second) < 0f ? -second : second);
        return sum.IsZeroApprox() ? first : sum.Normalized();
    }

    private Error BuildRounded(
        int model,
        int subdivisions,
        float strength,
        float maxDisplacement,
        float creaseAngleDegrees,
        ModelCurvatureReport report,
        string key
    )
    {
        // A missing entry leaves the default value, whose null Mesh forces a rebuild.
        _roundedModels.TryGetValue(model, out var current);
        if (current.Mesh != null && current.Key == key) return Error.Ok;
        var source = ModelMeshes[model];
        // The geometry is collected afresh here, and the eligibility list is discarded.
        var code = Collect(
            source,
            out var positions,
            out var triangles,
            out _
        );
        if (code != Error.Ok) return code;
        code = RefineRounded(
            positions,
            triangles,
            source.GetSurfaceCount(),
            subdivisions,
            strength,
            maxDisplacement,
            creaseAngleDegrees,
            report,
            out var rounded
        );
        // The copy is committed only when refinement succeeds. On failure, the previously
        // committed rounded mesh stays in place.
        return code == Error.Ok ? CommitRounded(
            model,
            key,
            rounded
        ) : code;
    }
}
