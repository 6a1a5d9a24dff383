// The engine's stand-in (see stubs/README.md): a video file to play; there is no decoder.
namespace Godot;

public partial class VideoStream : Resource
{
    public VideoStream() { }

    public string File { get; set; } = "";
}
