// The engine's stand-in (see stubs/README.md): what a glTF document read or wrote; nothing is kept
// (see GltfDocument).
namespace Godot;

public partial class GltfState : Resource
{
    public GltfState() { }
}
