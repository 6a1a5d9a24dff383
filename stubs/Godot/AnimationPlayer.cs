namespace Godot;

public partial class AnimationPlayer : AnimationMixer
{
    public AnimationPlayer() { }
    public string AssignedAnimation { get; set; }
    public string CurrentAnimation { get; set; }
    public double CurrentAnimationLength { get; private set; }
    public double CurrentAnimationPosition { get; private set; }
    public bool IsPlaying() => default!;
    public void Pause() { }
    public void Play(StringName @name = null, double @customBlend = -1d, float @customSpeed = 1f, bool @fromEnd = false) { }
    public void Seek(double @seconds, bool @update = false, bool @updateOnly = false) { }
    public void Seek(double @seconds, bool @update) { }
    public float SpeedScale { get; set; }
    public void Stop(bool @keepState = false) { }
}
