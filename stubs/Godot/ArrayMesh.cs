// The engine's stand-in (see stubs/README.md): a mesh built from arrays; keeps each surface's
// arrays, blend shapes, format, primitive, material and name.
using System.Collections.Immutable;

namespace Godot;

public partial class ArrayMesh : Mesh
{
    private ImmutableList<string> _blendShapes = ImmutableList<string>.Empty;

    public ArrayMesh() { }

    // Blend shapes are declared before the first surface.
    public void AddBlendShape(StringName @name)
    {
        if (GetSurfaceCount() == 0) _blendShapes = _blendShapes.Add((string)@name);
    }

    public void AddSurfaceFromArrays(Mesh.PrimitiveType @primitive, Godot.Collections.Array @arrays,
        Godot.Collections.Array<Godot.Collections.Array> @blendShapes = null, Godot.Collections.Dictionary @lods = null,
        Mesh.ArrayFormat @flags = (Mesh.ArrayFormat)(0)) =>
        AddSurface(@primitive, @arrays, @blendShapes, (long)@flags);

    public Mesh.BlendShapeMode BlendShapeMode { get; set; } = Mesh.BlendShapeMode.Relative;

    // Blend shape names stay; only the surfaces go.
    public void ClearSurfaces() => Surfaces = Surfaces.Clear();

    public int GetBlendShapeCount() => _blendShapes.Count;

    public Mesh.ArrayFormat SurfaceGetFormat(int @surfIdx) => InRange(@surfIdx) ? (Mesh.ArrayFormat)Surfaces[@surfIdx].Format : 0;

    public string SurfaceGetName(int @surfIdx) => InRange(@surfIdx) ? Surfaces[@surfIdx].Name : "";

    public Mesh.PrimitiveType SurfaceGetPrimitiveType(int @surfIdx) => InRange(@surfIdx) ? Surfaces[@surfIdx].Primitive : 0;

    public void SurfaceSetName(int @surfIdx, string @name)
    {
        if (InRange(@surfIdx)) Surfaces = Surfaces.SetItem(@surfIdx, Surfaces[@surfIdx] with { Name = @name ?? "" });
    }

    // Writes into the surface's attribute stream (see RenderingServer.MeshGetSurface); a write
    // past its end is refused.
    public void SurfaceUpdateAttributeRegion(int @surfIdx, int @offset, byte[] @data)
    {
        if (!InRange(@surfIdx) || @data is null) return;
        MeshSurface surface = Surfaces[@surfIdx];
        byte[] attributes = surface.EncodeAttributes();
        if (@offset < 0 || @offset + @data.Length > attributes.Length) return;
        @data.CopyTo(attributes, @offset);
        Surfaces = Surfaces.SetItem(@surfIdx, surface.DecodeAttributes(attributes));
    }
}
