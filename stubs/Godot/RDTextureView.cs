// The engine's stand-in (see stubs/README.md): how a device texture is viewed; nothing to hold.
namespace Godot;

public partial class RDTextureView : GodotObject
{
    public RDTextureView() { }
}
