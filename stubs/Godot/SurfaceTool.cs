namespace Godot;

public partial class SurfaceTool : GodotObject
{
    public enum SkinWeightCount : long
    {
        Skin4Weights = 0,
    }

    public SurfaceTool() { }
    public void AddVertex(Vector3 @vertex) { }
    public void Begin(Mesh.PrimitiveType @primitive) { }
    public ArrayMesh Commit(ArrayMesh @existing, uint @flags) => default!;
    public ArrayMesh Commit(ArrayMesh @existing = null, ulong @flags = 0UL) => default!;
    public void SetBones(int[] @bones) { }
    public void SetBones(System.ReadOnlySpan<int> @bones) { }
    public void SetColor(Color @color) { }
    public void SetMaterial(Material @material) { }
    public void SetSkinWeightCount(SurfaceTool.SkinWeightCount @count) { }
    public void SetUV(Vector2 @uV) { }
    public void SetWeights(float[] @weights) { }
    public void SetWeights(System.ReadOnlySpan<float> @weights) { }
}
