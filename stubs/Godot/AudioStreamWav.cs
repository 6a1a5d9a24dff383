namespace Godot;

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long
    {
        Format16Bits = 1,
    }

    public AudioStreamWav() { }
    public byte[] Data { get; set; }
    public AudioStreamWav.FormatEnum Format { get; set; }
    public static AudioStreamWav LoadFromBuffer(byte[] @streamData, Godot.Collections.Dictionary @options = null) => default!;
    public static AudioStreamWav LoadFromBuffer(System.ReadOnlySpan<byte> @streamData, Godot.Collections.Dictionary @options) => default!;
    public int MixRate { get; set; }
    public bool Stereo { get; set; }
}
