namespace Godot;

public partial class VisualInstance3D : Node3D
{
    public Aabb GetAabb() => default!;
    public uint Layers { get; set; }
    public float SortingOffset { get; set; }
    public bool SortingUseAabbCenter { get; set; }
    public VisualInstance3D() { }
}
