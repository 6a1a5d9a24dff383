// The engine's stand-in (see stubs/README.md): the stereo-widening bus effect; its setting is held.
namespace Godot;

public partial class AudioEffectStereoEnhance : AudioEffect
{
    public AudioEffectStereoEnhance() { }

    public float PanPullout { get; set; } = 1f;
}
