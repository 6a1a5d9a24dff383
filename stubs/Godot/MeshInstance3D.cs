namespace Godot;

public partial class MeshInstance3D : GeometryInstance3D
{
    public MeshInstance3D() { }
    public Material GetActiveMaterial(int @surface) => default!;
    public int GetBlendShapeCount() => default!;
    public Material GetSurfaceOverrideMaterial(int @surface) => default!;
    public int GetSurfaceOverrideMaterialCount() => default!;
    public Mesh Mesh { get; set; }
    public void SetBlendShapeValue(int @blendShapeIdx, float @value) { }
    public void SetSurfaceOverrideMaterial(int @surface, Material @material) { }
    public NodePath Skeleton { get; set; }
    public Skin Skin { get; set; }
}
