/*
 * Bursts a mesh into separately moving triangles. Start reads every triangle surface, places each
 * triangle by the model transform and stores its corners around its own centre with one flat
 * normal. Each triangle gets a seeded random velocity, spin axis and spin rate, and the pieces are
 * drawn into an ImmediateMesh on a child node. Each Advance moves every fragment one tick and
 * redraws the whole mesh. Advance does nothing until Start has succeeded.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A model burst into its triangles. Start copies the triangles of a mesh (placed by the model's
/// transform) into fragments; each Advance moves, spins and fades them by one tick and redraws
/// them, and reports false once the burst has run its course.
/// </summary>
public partial class ModelFragments : Node3D
{
    private sealed class Fragment
    {
        public int Surface;
        public Vector3 Centre;
        public Vector3[] Corners = new Vector3[3];
        public Vector3[] Normals = new Vector3[3];
        public Vector2[] Uvs = new Vector2[3];
        public Color[] Colors = new Color[3];
        public Vector3 Velocity;
        public Vector3 Axis;
        public float Spin;
        public float Angle;
    }

    private readonly List<Fragment> _fragments = new();
    private readonly List<Material> _materials = new();
    private ImmediateMesh? _mesh;
    private ModelFragmentBurst _burst;
    private int _tick;

    /// <summary>Breaks <paramref name="mesh"/> into fragments and draws them where the model stood.</summary>
    public Error Start(ModelFragmentBurst burst, Mesh mesh, Func<int, Material> materialOf,
        Transform3D transform, int seed)
    {
        if (!burst.IsValid || mesh is null || !transform.IsFinite()) return Error.InvalidParameter;
        _burst = burst;
        _tick = 0;
        _fragments.Clear();
        _materials.Clear();
        // The same seed gives the same scatter. The unchecked cast keeps negative seeds usable
        // instead of throwing.
        using var random = new RandomNumberGenerator { Seed = unchecked((ulong)seed) };
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            // Skipped surfaces take no material slot, so slots count only kept surfaces.
            // materialOf still receives the mesh's own surface index.
            if (mesh is ArrayMesh arrayMesh && arrayMesh.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Triangles) continue;
            _materials.Add(materialOf(surface));
            int materialSlot = _materials.Count - 1;
            using Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
            Vector3[] vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].VariantType == Variant.Type.Nil
                ? Array.Empty<Vector2>() : arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            Color[] colors = arrays[(int)Mesh.ArrayType.Color].VariantType == Variant.Type.Nil
                ? Array.Empty<Color>() : arrays[(int)Mesh.ArrayType.Color].AsColorArray();
            int[] indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                ? Array.Empty<int>() : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Without an index array, vertices are read as consecutive triples. The loop condition
            // drops a trailing one or two corners that make no full triangle.
            int count = indices.Length != 0 ? indices.Length : vertices.Length;
            for (int corner = 0; corner + 2 < count; corner += 3)
            {
                var fragment = new Fragment { Surface = materialSlot };
                for (int k = 0; k < 3; k++)
                {
                    int index = indices.Length != 0 ? indices[corner + k] : corner + k;
                    fragment.Corners[k] = transform * vertices[index];
                    // A missing UV or colour array falls back per corner to zero UV and white.
                    fragment.Uvs[k] = index < uvs.Length ? uvs[index] : Vector2.Zero;
                    fragment.Colors[k] = index < colors.Length ? colors[index] : Colors.White;
                }
                fragment.Centre = (fragment.Corners[0] + fragment.Corners[1] + fragment.Corners[2]) / 3f;
                Vector3 normal = (fragment.Corners[1] - fragment.Corners[0])
                    .Cross(fragment.Corners[2] - fragment.Corners[0]).Normalized();
                for (int k = 0; k < 3; k++)
                {
                    // Corners are kept relative to the centre so that Draw's rotation turns each
                    // piece in place rather than around the origin.
                    fragment.Corners[k] -= fragment.Centre;
                    fragment.Normals[k] = normal;
                }
                // The random vector is drawn from a cube and then capped at length one, so Spread
                // is the most extra speed any piece gets. The same vector sets the spin axis, with
                // Up used when it is near zero.
                var scatter = new Vector3(random.RandfRange(-1f, 1f), random.RandfRange(-1f, 1f),
                    random.RandfRange(-1f, 1f));
                fragment.Velocity = normal * burst.Speed + scatter.LimitLength(1f) * burst.Spread;
                fragment.Axis = scatter.IsZeroApprox() ? Vector3.Up : scatter.Normalized();
                fragment.Spin = random.RandfRange(-1f, 1f) * burst.Spin;
                _fragments.Add(fragment);
            }
        }
        // A mesh with no triangles leaves the fragment lists empty and creates no mesh, so a later
        // Advance returns false.
        if (_fragments.Count == 0) return Error.InvalidData;
        _mesh = new ImmediateMesh();
        AddChild(new MeshInstance3D { Name = "Pieces", Mesh = _mesh });
        Draw();
        return Error.Ok;
    }

    /// <summary>Moves the fragments one tick. Returns false once the burst is over.</summary>
    public bool Advance()
    {
        if (_mesh is null || _tick >= _burst.Ticks) return false;
        _tick++;
        foreach (Fragment fragment in _fragments)
        {
            // Position moves before gravity is added, so the first tick moves by the launch
            // velocity alone.
            fragment.Centre += fragment.Velocity;
            fragment.Velocity += _burst.Gravity;
            fragment.Angle += fragment.Spin;
        }
        Draw();
        // The burst runs exactly Ticks moves. With Ticks 3, the calls return true, true, false,
        // and any call after that returns false without moving.
        return _tick < _burst.Ticks;
    }

    private void Draw()
    {
        _mesh!.ClearSurfaces();
        int left = _burst.Ticks - _tick;
        // The fade applies only when fewer than FadeTicks ticks remain. With Ticks 30 and
        // FadeTicks 10, tick 20 leaves 10 and keeps alpha at 1. Tick 25 leaves 5 and gives 0.5,
        // and the last tick gives 0.
        float alpha = _burst.FadeTicks > 0 && left < _burst.FadeTicks ? (float)left / _burst.FadeTicks : 1f;
        for (int surface = 0; surface < _materials.Count; surface++)
        {
            // A surface is begun only when a fragment uses its slot, so no empty surface is ever
            // opened.
            bool begun = false;
            foreach (Fragment fragment in _fragments)
            {
                if (fragment.Surface != surface) continue;
                if (!begun)
                {
                    _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, _materials[surface]);
                    begun = true;
                }
                // Corners and normals turn by the same rotation, so the lighting follows the
                // spinning face.
                var turn = new Basis(fragment.Axis, fragment.Angle);
                for (int k = 0; k < 3; k++)
                {
                    Color color = fragment.Colors[k];
                    color.A *= alpha;
                    _mesh.SurfaceSetColor(color);
                    _mesh.SurfaceSetUV(fragment.Uvs[k]);
                    _mesh.SurfaceSetNormal(turn * fragment.Normals[k]);
                    _mesh.SurfaceAddVertex(fragment.Centre + turn * fragment.Corners[k]);
                }
            }
            if (begun) _mesh.SurfaceEnd();
        }
    }
}
