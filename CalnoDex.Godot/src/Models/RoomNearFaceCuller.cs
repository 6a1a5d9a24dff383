/*
 * Hides room triangles per camera view by rebuilding each registered mesh's surfaces from cached
 * vertex data. Register copies every surface's vertex, UV, colour, normal and custom arrays
 * together with its material. Update projects each triangle through the given delegates, records
 * which ones to drop, and regenerates a room's surfaces only when a flag has changed. Surface
 * vertex arrays are treated as plain triangle lists, with triangle t using vertices 3t to 3t+2,
 * and grouped into clusters whose triangle counts come from the faces table.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.Models;

/// <summary>
/// GPU room meshes, filtered by the same view-space test as the CPU original.
/// Rebuilding a triangle list from cached arrays is the generic Godot equivalent
/// of discarding the hardware primitive in a near-face shader.
/// </summary>
public sealed class RoomNearFaceCuller
{
    private readonly List<RoomFaces> _rooms = [];

    private sealed class RoomFaces
    {
        public required MeshInstance3D View;
        public required ArrayMesh Mesh;
        public required Vector3[][] Vertices, Normals;
        public required Vector2[][] Uv;
        public required Color[][] Colors;
        public required float[][][] Custom;
        public required Material?[] Materials;
        /// <summary>
        /// Faces[s] lists the triangle count of each cluster in surface s. Dropped[s] holds one
        /// flag per triangle, in the same order.
        /// </summary>
        public required int[][] Faces;
        public required bool[][] Dropped;
    }

    public void Clear()
    {
        _rooms.Clear();
    }

    public void Register(MeshInstance3D view, ArrayMesh mesh, int[][] faces)
    {
        // Meshes with blend shapes, or whose cluster table does not match the surface count, are
        // silently not registered.
        if (mesh.GetBlendShapeCount() > 0 || faces.Length != mesh.GetSurfaceCount()) { return; }
        int n = faces.Length;
        var vertices = new Vector3[n][]; var normals = new Vector3[n][]; var uv = new Vector2[n][];
        var colors = new Color[n][]; var custom = new float[n][][]; var materials = new Material?[n];
        var dropped = new bool[n][];
        for (int s = 0; s < n; s++)
        {
            Godot.Collections.Array a = mesh.SurfaceGetArrays(s);
            vertices[s] = a[(int)ArrayMesh.ArrayType.Vertex].AsVector3Array();
            uv[s] = a[(int)ArrayMesh.ArrayType.TexUV].AsVector2Array();
            colors[s] = a[(int)ArrayMesh.ArrayType.Color].AsColorArray();
            normals[s] = a[(int)ArrayMesh.ArrayType.Normal].AsVector3Array();
            custom[s] = new float[4][];
            // Only Custom1 to Custom3 are cached. A null entry marks a channel the surface lacks,
            // and index 0 stays unused.
            for (int c = 1; c <= 3; c++)
            {
                Variant v = a[(int)ArrayMesh.ArrayType.Custom0 + c];
                if (v.VariantType != Variant.Type.Nil) { custom[s][c] = v.AsFloat32Array(); }
            }
            materials[s] = mesh.SurfaceGetMaterial(s);
            int triangles = 0;
            // Every flag starts false, so the first Update rebuilds a room only if some triangle
            // is dropped.
            foreach (int clusters in faces[s]) { triangles += clusters; }
            dropped[s] = new bool[triangles];
        }
        _rooms.Add(new RoomFaces
        {
            View = view, Mesh = mesh, Vertices = vertices, Normals = normals, Uv = uv, Colors = colors,
            Custom = custom, Materials = materials, Faces = faces, Dropped = dropped,
        });
    }

    public void Update(
        Camera3D camera,
        float projection,
        float far,
        float nearCut,
        float unitsPerMetre,
        bool disableCulling,
        RigNearProjector.ProjectVertex project,
        RigNearProjector.DropTriangle drop)
    {
        // Depth threshold for whole clusters. With nearCut 1 and far 4096 it is 4, so a cluster
        // whose farthest corner has -Z below 4 is dropped.
        float largestWSquared = 4f * nearCut * 4096f / far;
        float screenHalf = projection / 2f * 4096f / far;
        Transform3D toBoard = camera.GlobalTransform.AffineInverse();
        // This scratch buffer starts at six points, two triangles, and is replaced with a larger
        // one when a cluster needs more.
        System.Numerics.Vector2[] projected = new System.Numerics.Vector2[6];
        foreach (RoomFaces room in _rooms)
        {
            Transform3D uvTransform = toBoard * room.View.GlobalTransform;
            bool changed = false;
            for (int s = 0; s < room.Faces.Length; s++)
            {
                Vector3[] vertices = room.Vertices[s];
                int source = 0;
                int flag = 0;
                for (int c = 0; c < room.Faces[s].Length; c++)
                {
                    int corners = room.Faces[s][c] * 3;
                    if (projected.Length < corners) { projected = new System.Numerics.Vector2[corners]; }
                    float largestWSquared2 = 0f;
                    for (int v = 0; v < corners; v++)
                    {
                        // Vertices are moved into camera space, scaled to the projector's units,
                        // and then projected to screen positions.
                        Vector3 p = uvTransform * vertices[source + v] * unitsPerMetre;
                        // This tracks the largest -Z of any corner in the cluster, so one distant
                        // corner is enough to keep the cluster from the forced drop.
                        largestWSquared2 = Math.Max(largestWSquared2, -p.Z);
                        projected[v] = project(new System.Numerics.Vector3(p.X, p.Y, p.Z), projection, screenHalf, 0f).Screen;
                    }
                    // With culling disabled, both tests are skipped and every triangle is kept.
                    bool forceDrop = !disableCulling && largestWSquared2 < largestWSquared;
                    for (int tri = 0; tri < corners; tri += 3, flag++)
                    {
                        bool drop2 = forceDrop || (!disableCulling && drop(projected[tri], projected[tri + 1], projected[tri + 2]));
                        // The flag index runs continuously across all clusters of the surface,
                        // matching the order of the Dropped array.
                        if (drop2 == room.Dropped[s][flag]) { continue; }
                        room.Dropped[s][flag] = drop2;
                        changed = true;
                    }
                    source += corners;
                }
            }
            if (!changed) { continue; }
            // All surfaces are rebuilt in their original order so that surface index s still
            // matches the cached material s.
            room.Mesh.ClearSurfaces();
            for (int s = 0; s < room.Faces.Length; s++)
            {
                List<int> keep = [];
                for (int t = 0; t < room.Dropped[s].Length; t++)
                {
                    if (room.Dropped[s][t]) { continue; }
                    for (int v = t * 3; v < t * 3 + 3; v++) { keep.Add(v); }
                }
                // A surface with every triangle dropped becomes one degenerate triangle on vertex
                // 0. This keeps the surface count, and with it the material indices, stable.
                if (keep.Count == 0) { keep.AddRange(new[] { 0, 0, 0 }); }
                using var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                Vector3[] vertices = room.Vertices[s];
                Vector3[] normals = room.Normals[s];
                Vector2[] uv = room.Uv[s];
                Color[] colors = room.Colors[s];
                arrays[(int)Mesh.ArrayType.Vertex] = keep.ConvertAll(v => vertices[v]).ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = keep.ConvertAll(v => uv[v]).ToArray();
                arrays[(int)Mesh.ArrayType.Color] = keep.ConvertAll(v => colors[v]).ToArray();
                arrays[(int)Mesh.ArrayType.Normal] = keep.ConvertAll(v => normals[v]).ToArray();
                long format = 0;
                for (int c = 1; c <= 3; c++)
                {
                    int slot = (int)Mesh.ArrayType.Custom0 + c;
                    float[]? custom = room.Custom[s][c];
                    if (custom == null) { continue; }
                    var values = new float[keep.Count * 4];
                    // Each vertex carries four floats per custom channel, so vertex k's values
                    // start at offset 4k.
                    for (int i = 0; i < keep.Count; i++) { Array.Copy(custom, keep[i] * 4, values, i * 4, 4); }
                    arrays[slot] = values;
                    // Sets the three-bit custom-format field of channel c to four 32-bit floats,
                    // matching the four values copied per vertex.
                    format |= 7L << (13 + c * 3);
                }
                room.Mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, flags: (Mesh.ArrayFormat)format);
                room.Mesh.SurfaceSetMaterial(s, room.Materials[s]);
            }
        }
    }
}
