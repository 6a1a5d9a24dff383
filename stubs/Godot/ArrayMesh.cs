namespace Godot;

public partial class ArrayMesh : Mesh
{
    public ArrayMesh() { }
    public void AddBlendShape(StringName @name) { }
    public void AddSurfaceFromArrays(Mesh.PrimitiveType @primitive, Godot.Collections.Array @arrays, Godot.Collections.Array<Godot.Collections.Array> @blendShapes = null, Godot.Collections.Dictionary @lods = null, Mesh.ArrayFormat @flags = (Mesh.ArrayFormat)(0)) { }
    public Mesh.BlendShapeMode BlendShapeMode { get; set; }
    public void ClearSurfaces() { }
    public int GetBlendShapeCount() => default!;
    public Mesh.ArrayFormat SurfaceGetFormat(int @surfIdx) => default!;
    public string SurfaceGetName(int @surfIdx) => default!;
    public Mesh.PrimitiveType SurfaceGetPrimitiveType(int @surfIdx) => default!;
    public void SurfaceSetName(int @surfIdx, string @name) { }
    public void SurfaceUpdateAttributeRegion(int @surfIdx, int @offset, byte[] @data) { }
    public void SurfaceUpdateAttributeRegion(int @surfIdx, int @offset, System.ReadOnlySpan<byte> @data) { }
}
