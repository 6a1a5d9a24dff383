using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Array = Godot.Collections.Array;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using GVector2 = Godot.Vector2;
using GVector3 = Godot.Vector3;

namespace CalnoDex.Models;

/// <summary>Swaps a skinned rig that comes close to the camera for a stand-in mesh parented to the
/// camera. Each rest-pose vertex follows its most heavily weighted bone; the caller projects the
/// posed vertices and decides which triangles to drop.</summary>
public sealed class RigNearProjector {
    // Source channels copied unchanged onto the stand-in.
    static readonly Mesh.ArrayType[] StandInChannels = [
        Mesh.ArrayType.TexUV, Mesh.ArrayType.Bones, Mesh.ArrayType.Weights,
    ];

    public delegate (Vector2 Screen, Vector3 View) ProjectVertex(Vector3 local, float projection, float least, float nearest);
    public delegate bool DropTriangle(Vector2 a, Vector2 b, Vector2 c);

    /// <summary>
    /// One entry per cached instance; null means the rig must be scanned again.
    /// </summary>
    List<Surfaces> _surfaces;

    public void Update(Node3D root, Camera3D camera, float projection, float far, float unitsPerMetre,
                       ProjectVertex project, DropTriangle drop) {
        // A freed instance or skeleton, or a mesh swapped for another non-null mesh, invalidates
        // the whole cache; a mesh set to null does not.
        if (_surfaces is not null && _surfaces.Exists(e =>
                !GodotObject.IsInstanceValid(e.Instance) || !GodotObject.IsInstanceValid(e.Skeleton) ||
                (!ReferenceEquals(e.Instance.Mesh, e.Source) && e.Instance.Mesh is not null))) {
            foreach (var e in _surfaces) {
                if (e.Stand is not null && GodotObject.IsInstanceValid(e.Stand)) e.Stand.QueueFree();
                e.Stand = null;
                if (e.Hidden && GodotObject.IsInstanceValid(e.Instance)) e.Instance.Visible = true;
                e.Hidden = false;
            }
            _surfaces = null;  // a part was rebuilt; re-scan
        }

        // A stand-in freed along with its camera is dropped so a new one is built.
        if (_surfaces is not null)
            foreach (var e in _surfaces)
                if (e.Stand is not null && !GodotObject.IsInstanceValid(e.Stand)) e.Stand = null;

        void Restore() {
            foreach (var e in _surfaces) {
                if (e.Stand is not null) { e.Stand.QueueFree(); e.Stand = null; }
                if (e.Hidden) { e.Instance.Visible = true; e.Hidden = false; }
            }
        }
        void Hide() {
            foreach (var e in _surfaces) {
                if (e.Stand is not null) { e.Stand.QueueFree(); e.Stand = null; }
                if (e.Instance.Visible) { e.Instance.Visible = false; e.Hidden = true; }
            }
        }

        if (_surfaces is null) {
            _surfaces = [];
            foreach (var node in root.FindChildren("*", "MeshInstance3D", true, false)) {
                var instance = (MeshInstance3D)node;
                // Only instances with an ArrayMesh, a Skin and a resolvable Skeleton3D are cached;
                // the one named Shadow is skipped.
                if (instance.Name == "Shadow") continue;
                if (instance.Mesh is not ArrayMesh mesh || instance.Skin is null) continue;
                var skeleton = instance.GetNodeOrNull<Skeleton3D>(instance.Skeleton);
                if (skeleton is null) continue;
                int count = mesh.GetSurfaceCount();
                var entry = new Surfaces {
                    Instance = instance, Skeleton = skeleton,
                    Arrays = new Array[count], Vertices = new GVector3[count][], Bones = new int[count][], Faces = new int[count][],
                };
                for (int surface = 0; surface < count; surface++) {
                    var array = mesh.SurfaceGetArrays(surface);
                    var vertices = array[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                    var bone = array[(int)Mesh.ArrayType.Bones].AsInt32Array();
                    var weight = array[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                    // Influences per vertex come from the array lengths, e.g. 1200 bone entries
                    // over 300 vertices gives 4; vertex i then reads weights i*4 to i*4+3 and
                    // keeps the bind index with the largest, the earlier one on a tie.
                    int influences = vertices.Length > 0 ? bone.Length / vertices.Length : 0;
                    var bones = new int[vertices.Length];
                    for (int i = 0; i < vertices.Length; i++) {
                        int best = 0;
                        for (int j = 1; j < influences; j++)
                            if (weight[i * influences + j] > weight[i * influences + best]) best = j;
                        bones[i] = influences > 0 ? bone[i * influences + best] : 0;
                    }
                    entry.Arrays[surface] = array;
                    entry.Vertices[surface] = vertices;
                    entry.Bones[surface] = bones;
                    // The mesh's own index list when it has one, otherwise the vertices in order.
                    entry.Faces[surface] = array[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil
                        ? array[(int)Mesh.ArrayType.Index].AsInt32Array().ToArray()
                        : Enumerable.Range(0, vertices.Length).ToArray();
                }
                entry.Source = mesh;
                instance.TreeExiting += () => {
                    if (entry.Stand is not null && GodotObject.IsInstanceValid(entry.Stand)) entry.Stand.QueueFree();
                    entry.Stand = null;
                };
                entry.Normals = new GVector3[count][];
                for (int surface = 0; surface < count; surface++)
                    entry.Normals[surface] = entry.Arrays[surface][(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil
                        ? null
                        : entry.Arrays[surface][(int)Mesh.ArrayType.Normal].AsVector3Array();

                int binds = instance.Skin.GetBindCount();
                entry.BindBones = new int[binds];
                entry.BindPoses = new Transform3D[binds];
                for (int i = 0; i < binds; i++) {
                    int stored = instance.Skin.GetBindBone(i);
                    // A negative stored bone falls back to a lookup by bind name; FindBone can
                    // still give -1, which later reads clamp to bone 0.
                    entry.BindBones[i] = stored >= 0 ? stored : skeleton.FindBone((string)instance.Skin.GetBindName(i));
                    entry.BindPoses[i] = instance.Skin.GetBindPose(i);
                }
                for (int surface = 0; surface < count; surface++)
                    for (int i = 0; i < entry.Vertices[surface].Length; i++) {
                        int bone = entry.Bones[surface][i];
                        // Builds, per bind index, a box of the rest vertices in that bind's bone
                        // space; Inside tests the camera against these.
                        var position = instance.Skin.GetBindPose(bone) * entry.Vertices[surface][i];
                        entry.Pieces[bone] = entry.Pieces.TryGetValue(bone, out var box)
                            ? box.Expand(position) : new Aabb(position, GVector3.Zero);
                    }
                _surfaces.Add(entry);
            }
        }

        // Reach of the near treatment in projection units; e.g. projection 512 and far 1024 give
        // 256 * 4096 / 1024 = 1024, so a root more than 3072 units away restores the rig at once.
        float least0 = projection / 2f * 4096f / far;
        var cameraTransform = camera.GlobalTransform;
        var inverse = cameraTransform.AffineInverse();
        var cameraPosition = camera.GlobalPosition;
        if (!root.Visible || root.GlobalPosition.DistanceTo(cameraPosition) * unitsPerMetre > least0 + 2048) { Restore(); return; }

        float nearest = float.MaxValue;
        foreach (var e in _surfaces) {
            int boneCount = e.Skeleton.GetBoneCount();
            if (e.Poses.Length != boneCount) e.Poses = new Transform3D[boneCount];
            e.Rig = e.Skeleton.GlobalTransform;
            for (int i = 0; i < boneCount; i++) {
                e.Poses[i] = e.Skeleton.GetBoneGlobalPose(i);
                // Depth of each bone origin in front of the camera, which looks down -Z, in
                // projection units.
                nearest = Math.Min(nearest, -(inverse * (e.Rig * e.Poses[i]).Origin).Z * unitsPerMetre);
            }
        }
        // No bone within 160 units past least0 means no part can reach the near zone.
        if (nearest > least0 + 160) { Restore(); return; }

        // Turns each pose into world space in place; everything below, including Inside, reads
        // Poses in this form.
        foreach (var e in _surfaces)
            for (int i = 0; i < e.Poses.Length; i++)
                e.Poses[i] = e.Rig * e.Poses[i];

        bool any = false, behind = false, ahead = false;
        foreach (var e in _surfaces) {
            var instance = e.Instance;
            // Per-vertex work buffers are allocated on the first pass and reused on every later
            // call.
            if (e.Locals is null) {
                e.Locals = new GVector3[e.Arrays.Length][];
                e.Turned = new GVector3[e.Arrays.Length][];
                e.Placed = new GVector3[e.Arrays.Length][];
                e.Screen = new GVector2[e.Arrays.Length][];
                for (int surface = 0; surface < e.Arrays.Length; surface++) {
                    int count = e.Vertices[surface].Length;
                    e.Locals[surface] = new GVector3[count];
                    e.Turned[surface] = new GVector3[count];
                    e.Placed[surface] = new GVector3[count];
                    e.Screen[surface] = new GVector2[count];
                }
            }
            // Shown requires being in the tree, visible or hidden by this class, and under a
            // visible parent.
            e.Shown = instance.IsInsideTree() && (instance.Visible || e.Hidden) &&
                (instance.GetParent() is not Node3D holder || holder.IsVisibleInTree());
            for (int surface = 0; e.Shown && surface < e.Arrays.Length; surface++) {
                var vertices = e.Vertices[surface];
                var local = e.Locals[surface];
                var normals = e.Normals[surface];
                var turned = e.Turned[surface];
                for (int i = 0; i < vertices.Length; i++) {
                    int bindIndex = e.Bones[surface][i];
                    int boneIndex = Math.Max(0, e.BindBones[bindIndex]);
                    var world = e.Poses[boneIndex] * e.BindPoses[bindIndex];
                    var posed = world * vertices[i];
                    if (normals is not null) turned[i] = (world.Basis * normals[i]).Normalized();
                    local[i] = inverse * posed;
                    local[i] *= unitsPerMetre;  // back to the projection units every caller works in
                    any = true;
                    // behind marks a vertex in front of the camera (negative Z); ahead marks one
                    // nearer than least0, which includes any vertex behind the camera.
                    behind |= local[i].Z < 0f;
                    ahead |= -local[i].Z < least0;
                }
            }
        }
        if (!any) { Restore(); return; }
        // With no vertex in front, or the camera inside a bone box, the rig is hidden outright;
        // with none nearer than least0 it is left alone.
        if (!behind || Inside(cameraPosition)) { Hide(); return; }
        if (!ahead) { Restore(); return; }

        // Near limit just past the camera's near plane; e.g. Near 0.05 at 100 units per metre
        // gives 5.25, while 10 units per metre gives 0.525, which is raised to 1.
        float least = Math.Max(camera.Near * unitsPerMetre * 1.05f, 1f);
        var triangle = new List<int>();
        for (int e = 0; e < _surfaces.Count; e++) {
            var item = _surfaces[e];
            var instance = item.Instance;
            if (!instance.IsInsideTree() || (!instance.Visible && !item.Hidden) || (!item.Shown && item.Arrays.Length > 0)) {
                if (item.Stand is not null) item.Stand.Visible = false;
                continue;
            }
            var mesh = new ArrayMesh();
            for (int surface = 0; surface < item.Arrays.Length; surface++) {
                var local = item.Locals[surface];
                var placed = item.Placed[surface];
                var screen = item.Screen[surface];
                for (int i = 0; i < local.Length; i++) {
                    var (projected, view) = project(new Vector3(local[i].X, local[i].Y, local[i].Z), projection, least0, least);
                    screen[i] = new GVector2(projected.X, projected.Y);
                    placed[i] = new GVector3(view.X, view.Y, view.Z) / unitsPerMetre;
                }
                triangle.Clear();
                int[] faces = item.Faces[surface];
                for (int i = 0; i + 2 < faces.Length; i += 3) {
                    GVector2 a = screen[faces[i]], b = screen[faces[i + 1]], c = screen[faces[i + 2]];
                    if (drop(new Vector2(a.X, a.Y), new Vector2(b.X, b.Y), new Vector2(c.X, c.Y))) continue;
                    triangle.Add(faces[i]); triangle.Add(faces[i + 1]); triangle.Add(faces[i + 2]);
                }
                var data = new Array();
                try {
                    data.Resize((int)Mesh.ArrayType.Max);
                    var source = item.Arrays[surface];
                    data[(int)Mesh.ArrayType.Vertex] = placed;
                    // UVs, bones and weights are copied unchanged from the source arrays.
                    foreach (var keep in StandInChannels) using (var channel = source[(int)keep]) data[(int)keep] = channel;
                    using (var tangents = source[(int)Mesh.ArrayType.Tangent]) {
                        if (tangents.VariantType != Variant.Type.Nil) {
                            // Tangents follow the same bone as their vertex, then turn into camera space.
                            var rest = tangents.AsFloat32Array();
                            var posedTangents = new float[rest.Length];
                            for (int i = 0; i < rest.Length / 4; i++) {
                                int bind = item.Bones[surface][i];
                                var basis = inverse.Basis * (item.Poses[Math.Max(0, item.BindBones[bind])] * item.BindPoses[bind]).Basis;
                                var t = (basis * new GVector3(rest[i * 4], rest[i * 4 + 1], rest[i * 4 + 2])).Normalized();
                                posedTangents[i * 4] = t.X;
                                posedTangents[i * 4 + 1] = t.Y;
                                posedTangents[i * 4 + 2] = t.Z;
                                // The fourth component, the binormal sign, is kept as it was.
                                posedTangents[i * 4 + 3] = rest[i * 4 + 3];
                            }
                            data[(int)Mesh.ArrayType.Tangent] = posedTangents;
                        }
                    }
                    using (var tangent = source[(int)Mesh.ArrayType.Normal]) {
                        if (tangent.VariantType != Variant.Type.Nil) {
                            var turned = item.Turned[surface];
                            // Turned holds world normals from the vertex pass; they are rotated
                            // into camera space in place and rebuilt on the next call.
                            for (int i = 0; i < turned.Length; i++)
                                turned[i] = (inverse.Basis * turned[i]).Normalized();
                            data[(int)Mesh.ArrayType.Normal] = turned;
                        }
                        // When every triangle was dropped, one degenerate triangle keeps the
                        // surface, so surface indexes stay in step with the materials.
                        data[(int)Mesh.ArrayType.Index] = triangle.Count > 0 ? triangle.ToArray() : new int[] { 0, 0, 0 };
                        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, data);
                    }
                    mesh.SurfaceSetMaterial(surface, instance.GetActiveMaterial(surface));
                } finally {
                    data?.Dispose();
                }
            }
            if (item.Stand is null || item.Stand.GetParent() != camera) {
                item.Stand?.QueueFree();
                Node3D holder = item.Stand = new MeshInstance3D {
                    Name = $"RetailView{instance.GetInstanceId()}",
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                camera.AddChild(holder);
            }
            // Identity, because the vertices are already in the camera's frame.
            item.Stand.Transform = Transform3D.Identity;
            item.Stand.Mesh = mesh;
            item.Stand.Visible = true;
            // Hidden marks that this class hid the original, so Restore shows it again.
            if (instance.Visible) { instance.Visible = false; item.Hidden = true; }
        }
    }

    /// <summary>
    /// Cached data for one instance; each jagged array holds one slot per mesh surface.
    /// </summary>
    sealed class Surfaces {
        public required MeshInstance3D Instance;
        public required Skeleton3D Skeleton;
        /// <summary>
        /// Skeleton-space bone poses, turned into world space partway through each Update.
        /// </summary>
        public Transform3D[] Poses = [];
        public Transform3D Rig;
        /// <summary>
        /// Rest-vertex boxes keyed by bind index, each in that bind's bone space.
        /// </summary>
        public Dictionary<int, Aabb> Pieces = [];
        public required Array[] Arrays;
        public required GVector3[][] Vertices;
        public GVector3[][] Normals = [];
        /// <summary>
        /// Bind index of the most heavily weighted bone for each vertex.
        /// </summary>
        public required int[][] Bones;
        public int[] BindBones = [];
        public Transform3D[] BindPoses = [];
        public MeshInstance3D Stand;
        /// <summary>
        /// The mesh seen at scan time, compared on later calls to detect a swap.
        /// </summary>
        public Mesh Source;
        public GVector3[][] Turned, Locals, Placed;
        public GVector2[][] Screen;
        public bool Shown, Hidden;
        public required int[][] Faces;
    }

    /// <summary>Whether the point lies inside the rest-pose box of any posed bone of a shown part.</summary>
    bool Inside(GVector3 point) {
        // Reads Poses, so it gives meaningful results only after Update has turned them into world
        // space.
        if (_surfaces is null) return false;
        foreach (var e in _surfaces) {
            if (!e.Instance.IsInsideTree()) continue;
            var holder = e.Instance.GetParent() as Node3D;
            if (holder is not null && !holder.IsVisibleInTree()) continue;
            foreach (var (bone, box) in e.Pieces) {
                // Boxes flat on any axis, such as one built from a single vertex, are skipped.
                if (box.Size.X <= 0 || box.Size.Y <= 0 || box.Size.Z <= 0) continue;
                if (bone >= e.BindBones.Length) continue;
                var link = e.Poses[Math.Max(0, e.BindBones[bone])];
                // The point moves into the bone's space through the inverse of its world pose, the
                // same space the box was built in.
                if (box.HasPoint(link.AffineInverse() * point)) return true;
            }
        }
        return false;
    }
}
