namespace Godot;

public partial class Material : Resource
{
    public Material NextPass { get; set; }
    public int RenderPriority { get; set; }
    public Material() { }
}
