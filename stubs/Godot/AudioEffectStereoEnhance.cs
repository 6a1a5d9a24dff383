namespace Godot;

public partial class AudioEffectStereoEnhance : AudioEffect
{
    public AudioEffectStereoEnhance() { }
    public float PanPullout { get; set; }
}
