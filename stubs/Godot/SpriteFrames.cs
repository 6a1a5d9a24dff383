namespace Godot;

public partial class SpriteFrames : Resource
{
    public SpriteFrames() { }
    public void AddAnimation(StringName @anim) { }
    public void AddFrame(StringName @anim, Texture2D @texture, float @duration = 1f, int @atPosition = -1) { }
    public bool GetAnimationLoop(StringName @anim) => default!;
    public double GetAnimationSpeed(StringName @anim) => default!;
    public int GetFrameCount(StringName @anim) => default!;
    public float GetFrameDuration(StringName @anim, int @idx) => default!;
    public Texture2D GetFrameTexture(StringName @anim, int @idx) => default!;
    public bool HasAnimation(StringName @anim) => default!;
    public void RemoveAnimation(StringName @anim) { }
    public void SetAnimationLoop(StringName @anim, bool @loop) { }
    public void SetAnimationSpeed(StringName @anim, double @fps) { }
}
