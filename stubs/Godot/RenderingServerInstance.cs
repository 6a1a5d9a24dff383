// The engine's stand-in (see stubs/README.md): the object behind RenderingServer.Singleton, whose
// frame_post_draw signal can be awaited.
namespace Godot;

public partial class RenderingServerInstance : GodotObject
{
}
