// The engine's stand-in (see stubs/README.md): named picture sequences, each with its speed, loop
// flag and per-frame durations; a new set starts with a "default" animation.
namespace Godot;

public partial class SpriteFrames : Resource
{
    private sealed class Clip
    {
        public double Speed = 5d;
        public bool Loop = true;
        public readonly List<(Texture2D Texture, float Duration)> Frames = [];
    }

    private readonly Dictionary<string, Clip> _clips = new() { ["default"] = new Clip() };

    public SpriteFrames() { }

    /// <summary>
    /// Adding a name that already exists does nothing here, whereas Godot reports an error.
    /// </summary>
    public void AddAnimation(StringName @anim) => _clips.TryAdd(@anim, new Clip());

    public void AddFrame(StringName @anim, Texture2D @texture, float @duration = 1f, int @atPosition = -1)
    {
        // A missing animation is skipped silently here, whereas Godot reports an error.
        if (!_clips.TryGetValue(@anim, out Clip? clip)) return;
        int at = @atPosition < 0 || @atPosition > clip.Frames.Count ? clip.Frames.Count : @atPosition;
        clip.Frames.Insert(at, (@texture, @duration));
    }

    public bool GetAnimationLoop(StringName @anim) => _clips.TryGetValue(@anim, out Clip? clip) && clip.Loop;

    public double GetAnimationSpeed(StringName @anim) => _clips.TryGetValue(@anim, out Clip? clip) ? clip.Speed : 0d;

    public int GetFrameCount(StringName @anim) => _clips.TryGetValue(@anim, out Clip? clip) ? clip.Frames.Count : 0;

    public float GetFrameDuration(StringName @anim, int @idx) => Frame(@anim, @idx)?.Duration ?? 0f;

    public Texture2D GetFrameTexture(StringName @anim, int @idx) => Frame(@anim, @idx)?.Texture;

    public bool HasAnimation(StringName @anim) => _clips.ContainsKey(@anim);

    public void RemoveAnimation(StringName @anim) => _clips.Remove(@anim);

    public void SetAnimationLoop(StringName @anim, bool @loop)
    {
        if (_clips.TryGetValue(@anim, out Clip? clip)) clip.Loop = @loop;
    }

    public void SetAnimationSpeed(StringName @anim, double @fps)
    {
        if (_clips.TryGetValue(@anim, out Clip? clip)) clip.Speed = @fps;
    }

    private (Texture2D Texture, float Duration)? Frame(string anim, int index) =>
        _clips.TryGetValue(anim, out Clip? clip) && index >= 0 && index < clip.Frames.Count ? clip.Frames[index] : null;
}
