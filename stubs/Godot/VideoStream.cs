namespace Godot;

public partial class VideoStream : Resource
{
    public string File { get; set; }
    public VideoStream() { }
}
