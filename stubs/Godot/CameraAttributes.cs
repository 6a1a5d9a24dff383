// The engine's stand-in (see stubs/README.md): the base of a camera's exposure and blur settings.
namespace Godot;

public partial class CameraAttributes : Resource
{
    public CameraAttributes() { }
}
