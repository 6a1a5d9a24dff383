// The engine's stand-in (see stubs/README.md): a node holding a navigation mesh.
namespace Godot;

public partial class NavigationRegion3D : Node3D
{
    public NavigationRegion3D() { }

    public NavigationMesh NavigationMesh { get; set; }
}
