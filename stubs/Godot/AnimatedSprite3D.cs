// The engine's stand-in (see stubs/README.md): a 3D sprite showing one frame of a SpriteFrames
// animation; Play and Frame change what is shown and raise the change events. Frames do not
// advance by themselves.
namespace Godot;

public partial class AnimatedSprite3D : SpriteBase3D
{
    private StringName _animation = new("default");
    private int _frame;

    public AnimatedSprite3D() { }

    // Choosing another animation starts it at frame 0.
    public StringName Animation
    {
        get => _animation;
        set
        {
            if ((string)value == (string)_animation) return;
            bool moved = _frame != 0;
            _animation = value;
            _frame = 0;
            AnimationChanged?.Invoke();
            if (moved) FrameChanged?.Invoke();
        }
    }

    public event System.Action AnimationChanged;

    // Held within the animation's frames.
    public int Frame
    {
        get => _frame;
        set
        {
            int count = SpriteFrames?.GetFrameCount(_animation) ?? 0;
            int frame = Math.Clamp(value, 0, Math.Max(0, count - 1));
            if (frame == _frame) return;
            _frame = frame;
            FrameChanged?.Invoke();
        }
    }

    public event System.Action FrameChanged;

    public void Play(StringName @name = null, float @customSpeed = 1f, bool @fromEnd = false)
    {
        if (@name is not null && (string)@name != "") Animation = @name;
        if (@fromEnd) Frame = (SpriteFrames?.GetFrameCount(_animation) ?? 1) - 1;
    }

    public float SpeedScale { get; set; } = 1f;

    public SpriteFrames SpriteFrames { get; set; }

    private protected override Texture2D? ShownTexture => SpriteFrames?.GetFrameTexture(_animation, _frame);
}
