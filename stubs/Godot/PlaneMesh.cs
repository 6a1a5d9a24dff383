// The engine's stand-in (see stubs/README.md): a flat rectangle facing +Y, centred on the origin;
// its one surface follows Size.
namespace Godot;

public partial class PlaneMesh : Mesh
{
    private Vector2 _size = new(2f, 2f);

    public PlaneMesh() => Rebuild();

    public Vector2 Size
    {
        get => _size;
        set
        {
            _size = value;
            Rebuild();
        }
    }

    private protected virtual bool FacesZ => false;

    private void Rebuild()
    {
        float x = _size.X / 2f, y = _size.Y / 2f;
        Vector3[] corners = FacesZ
            ? [new(-x, y, 0f), new(x, y, 0f), new(-x, -y, 0f), new(x, -y, 0f)]
            : [new(-x, 0f, -y), new(x, 0f, -y), new(-x, 0f, y), new(x, 0f, y)];
        Vector3 normal = FacesZ ? new Vector3(0f, 0f, 1f) : new Vector3(0f, 1f, 0f);
        SetPrimitiveSurface(corners, [normal, normal, normal, normal],
            [new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f)], [0, 1, 2, 1, 3, 2]);
    }
}
