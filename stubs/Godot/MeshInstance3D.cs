// The engine's stand-in (see stubs/README.md): a node showing a mesh; keeps per-surface override
// materials and answers which material each surface would be drawn with.
using System.Collections.Immutable;

namespace Godot;

public partial class MeshInstance3D : GeometryInstance3D
{
    private Mesh? _mesh;
    private ImmutableDictionary<int, Material> _overrides = ImmutableDictionary<int, Material>.Empty;

    public MeshInstance3D() { }

    // The override itself, then the mesh's own surface material.
    public Material GetActiveMaterial(int @surface) =>
        MaterialOverride ?? GetSurfaceOverrideMaterial(@surface) ?? _mesh?.SurfaceGetMaterial(@surface);

    public int GetBlendShapeCount() => _mesh is ArrayMesh mesh ? mesh.GetBlendShapeCount() : 0;

    public Material GetSurfaceOverrideMaterial(int @surface) =>
        @surface < GetSurfaceOverrideMaterialCount() ? _overrides.GetValueOrDefault(@surface) : null;

    public int GetSurfaceOverrideMaterialCount() => _mesh?.GetSurfaceCount() ?? 0;

    // A new mesh keeps the overrides of the surfaces it also has.
    public Mesh Mesh
    {
        get => _mesh;
        set
        {
            _mesh = value;
            int count = GetSurfaceOverrideMaterialCount();
            _overrides = _overrides.RemoveRange(_overrides.Keys.Where(surface => surface >= count));
        }
    }

    // Blend weights only shape the drawing, which is not made here.
    public void SetBlendShapeValue(int @blendShapeIdx, float @value) { }

    public void SetSurfaceOverrideMaterial(int @surface, Material @material)
    {
        if (@surface < 0 || @surface >= GetSurfaceOverrideMaterialCount()) return;
        _overrides = @material is null ? _overrides.Remove(@surface) : _overrides.SetItem(@surface, @material);
    }

    public NodePath Skeleton { get; set; } = new("..");

    public Skin Skin { get; set; }

    internal override Aabb Bounds() => _mesh?.GetAabb() ?? default;
}
