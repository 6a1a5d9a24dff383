// The engine's stand-in (see stubs/README.md): an Ogg Theora video file (see VideoStream).
namespace Godot;

public partial class VideoStreamTheora : VideoStream
{
    public VideoStreamTheora() { }
}
