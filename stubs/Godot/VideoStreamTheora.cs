namespace Godot;

public partial class VideoStreamTheora : VideoStream
{
    public VideoStreamTheora() { }
}
