// The engine's stand-in (see stubs/README.md): a node with something to draw; answers its local
// bounds from what it shows.
namespace Godot;

public partial class VisualInstance3D : Node3D
{
    public VisualInstance3D() { }

    public Aabb GetAabb() => Bounds();

    public uint Layers { get; set; } = 1;
    public float SortingOffset { get; set; }
    public bool SortingUseAabbCenter { get; set; } = true;

    internal virtual Aabb Bounds() => default;
}
