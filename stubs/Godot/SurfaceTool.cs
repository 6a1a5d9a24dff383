// The engine's stand-in (see stubs/README.md): gathers vertices with their UV, colour, bones and
// weights, and commits them as one surface of an ArrayMesh.
namespace Godot;

public partial class SurfaceTool : GodotObject
{
    public enum SkinWeightCount : long
    {
        Skin4Weights = 0,
    }

    /// <summary>
    /// Fit pads with zeros or cuts every bone and weight list to this count, so each vertex adds
    /// exactly four of each. Godot can also take eight per vertex (Skin8Weights), which this stub
    /// neither lists nor honours.
    /// </summary>
    private const int Influences = 4;
    private Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    private Material? _material;
    private readonly List<Vector3> _vertices = [];
    private readonly List<Vector2> _uvs = [];
    private readonly List<Color> _colours = [];
    private readonly List<int> _bones = [];
    private readonly List<float> _weights = [];
    private bool _hasUV, _hasColour, _hasBones, _hasWeights;
    private Vector2 _uv;
    private Color _colour;
    private int[] _vertexBones = new int[Influences];
    private float[] _vertexWeights = new float[Influences];

    public SurfaceTool() { }

    public void AddVertex(Vector3 @vertex)
    {
        _vertices.Add(@vertex);
        _uvs.Add(_uv);
        _colours.Add(_colour);
        _bones.AddRange(_vertexBones);
        _weights.AddRange(_vertexWeights);
    }

    public void Begin(Mesh.PrimitiveType @primitive)
    {
        _primitive = @primitive;
        _material = null;
        _vertices.Clear(); _uvs.Clear(); _colours.Clear(); _bones.Clear(); _weights.Clear();
        _hasUV = _hasColour = _hasBones = _hasWeights = false;
    }

    // Adds the gathered vertices as a new surface of existing (or of a new mesh) and returns it.
    public ArrayMesh Commit(ArrayMesh @existing = null, ulong @flags = 0UL)
    {
        ArrayMesh mesh = @existing ?? new ArrayMesh();
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
        if (_hasUV) arrays[(int)Mesh.ArrayType.TexUV] = _uvs.ToArray();
        if (_hasColour) arrays[(int)Mesh.ArrayType.Color] = _colours.ToArray();
        if (_hasBones) arrays[(int)Mesh.ArrayType.Bones] = _bones.ToArray();
        if (_hasWeights) arrays[(int)Mesh.ArrayType.Weights] = _weights.ToArray();
        mesh.AddSurfaceFromArrays(_primitive, arrays, null, null, (Mesh.ArrayFormat)@flags);
        if (_material is not null) mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, _material);
        return mesh;
    }

    public void SetBones(int[] @bones)
    {
        _vertexBones = Fit(@bones);
        _hasBones = true;
    }

    public void SetColor(Color @color)
    {
        _colour = @color;
        _hasColour = true;
    }

    public void SetMaterial(Material @material) => _material = @material;

    // Only four weights per vertex are offered.
    public void SetSkinWeightCount(SurfaceTool.SkinWeightCount @count) { }

    public void SetUV(Vector2 @uV)
    {
        _uv = @uV;
        _hasUV = true;
    }

    public void SetWeights(float[] @weights)
    {
        _vertexWeights = Fit(@weights);
        _hasWeights = true;
    }

    private static T[] Fit<T>(T[] values)
    {
        var fitted = new T[Influences];
        Array.Copy(values, fitted, Math.Min(Influences, values.Length));
        return fitted;
    }
}
