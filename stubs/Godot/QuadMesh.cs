// The engine's stand-in (see stubs/README.md): a 1×1 rectangle facing +Z, centred on the origin.
namespace Godot;

public partial class QuadMesh : PlaneMesh
{
    public QuadMesh() => Size = new Vector2(1f, 1f);

    private protected override bool FacesZ => true;
}
