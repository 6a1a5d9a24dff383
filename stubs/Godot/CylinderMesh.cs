// The engine's stand-in (see stubs/README.md): a capped cylinder along Y, centred on the origin;
// its one surface follows the radii, height and segment count.
namespace Godot;

public partial class CylinderMesh : Mesh
{
    private float _bottomRadius = 0.5f, _topRadius = 0.5f, _height = 2f;
    private int _radialSegments = 64;

    public CylinderMesh() => Rebuild();

    public float BottomRadius { get => _bottomRadius; set { _bottomRadius = value; Rebuild(); } }
    public float Height { get => _height; set { _height = value; Rebuild(); } }
    public int RadialSegments { get => _radialSegments; set { _radialSegments = value; Rebuild(); } }
    public float TopRadius { get => _topRadius; set { _topRadius = value; Rebuild(); } }

    private void Rebuild()
    {
        int segments = Math.Max(3, _radialSegments);
        float top = _height / 2f;
        var vertices = new List<Vector3> { new(0f, top, 0f), new(0f, -top, 0f) };
        var indices = new List<int>();
        for (int i = 0; i < segments; i++)
        {
            double angle = Math.Tau * i / segments;
            float x = (float)Math.Sin(angle), z = (float)Math.Cos(angle);
            vertices.Add(new Vector3(x * _topRadius, top, z * _topRadius));
            vertices.Add(new Vector3(x * _bottomRadius, -top, z * _bottomRadius));
            int a = 2 + i * 2, b = 2 + (i + 1) % segments * 2;
            // Top cap, bottom cap, then the two triangles of the side.
            indices.AddRange([0, a, b, 1, b + 1, a + 1, a, a + 1, b + 1, a, b + 1, b]);
        }
        Vector3[] normals = vertices.Select(v => new Vector3(v.X, 0f, v.Z).Normalized()).ToArray();
        normals[0] = new Vector3(0f, 1f, 0f);
        normals[1] = new Vector3(0f, -1f, 0f);
        SetPrimitiveSurface(vertices.ToArray(), normals, new Vector2[vertices.Count], indices.ToArray());
    }
}
