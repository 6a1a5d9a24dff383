// The engine's stand-in (see stubs/README.md): a mesh drawn vertex by vertex; each
// SurfaceBegin..SurfaceEnd pair becomes one surface with the attributes that were set.
namespace Godot;

public partial class ImmediateMesh : Mesh
{
    private Mesh.PrimitiveType _primitive;
    private Material? _material;
    private readonly List<Vector3> _vertices = [];
    private readonly List<Vector3> _normals = [];
    private readonly List<Color> _colours = [];
    private readonly List<Vector2> _uvs = [];
    private readonly List<Vector2> _uv2s = [];
    private bool _hasNormal, _hasColour, _hasUV, _hasUV2;
    private Vector3 _normal;
    private Color _colour;
    private Vector2 _uv, _uv2;

    public ImmediateMesh() { }

    public void ClearSurfaces() => Surfaces = Surfaces.Clear();

    /// <summary>
    /// Godot reports an error for a vertex added outside a SurfaceBegin..SurfaceEnd pair; here the
    /// vertex is stored, and the next SurfaceBegin drops it.
    /// </summary>
    public void SurfaceAddVertex(Vector3 @vertex)
    {
        _vertices.Add(@vertex);
        _normals.Add(_normal);
        _colours.Add(_colour);
        _uvs.Add(_uv);
        _uv2s.Add(_uv2);
    }

    public void SurfaceBegin(Mesh.PrimitiveType @primitive, Material @material = null)
    {
        _primitive = @primitive;
        _material = @material;
        _vertices.Clear(); _normals.Clear(); _colours.Clear(); _uvs.Clear(); _uv2s.Clear();
        _hasNormal = _hasColour = _hasUV = _hasUV2 = false;
    }

    // A surface without vertices is not added.
    public void SurfaceEnd()
    {
        if (_vertices.Count == 0) return;
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
        if (_hasNormal) arrays[(int)Mesh.ArrayType.Normal] = _normals.ToArray();
        if (_hasColour) arrays[(int)Mesh.ArrayType.Color] = _colours.ToArray();
        if (_hasUV) arrays[(int)Mesh.ArrayType.TexUV] = _uvs.ToArray();
        if (_hasUV2) arrays[(int)Mesh.ArrayType.TexUV + 1] = _uv2s.ToArray();
        AddSurface(_primitive, arrays, null, 0, _material);
        _vertices.Clear();
    }

    public void SurfaceSetColor(Color @color)
    {
        _colour = @color;
        _hasColour = true;
    }

    public void SurfaceSetNormal(Vector3 @normal)
    {
        _normal = @normal;
        _hasNormal = true;
    }

    public void SurfaceSetUV(Vector2 @uV)
    {
        _uv = @uV;
        _hasUV = true;
    }

    public void SurfaceSetUV2(Vector2 @uV2)
    {
        _uv2 = @uV2;
        _hasUV2 = true;
    }
}
