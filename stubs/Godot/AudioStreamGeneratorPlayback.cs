namespace Godot;

public partial class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    public bool CanPushBuffer(int @amount) => default!;
    public int GetFramesAvailable() => default!;
    public bool PushBuffer(Vector2[] @frames) => default!;
    public bool PushBuffer(System.ReadOnlySpan<Vector2> @frames) => default!;
}
