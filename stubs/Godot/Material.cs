// The engine's stand-in (see stubs/README.md): the base of materials; its settings are held.
namespace Godot;

public partial class Material : Resource
{
    public Material() { }

    public Material NextPass { get; set; }
    public int RenderPriority { get; set; }
}
