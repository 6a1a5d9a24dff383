namespace Godot;

public partial class AnimatedSprite3D : SpriteBase3D
{
    public AnimatedSprite3D() { }
    public StringName Animation { get; set; }
    public event System.Action AnimationChanged;
    public int Frame { get; set; }
    public event System.Action FrameChanged;
    public void Play(StringName @name = null, float @customSpeed = 1f, bool @fromEnd = false) { }
    public float SpeedScale { get; set; }
    public SpriteFrames SpriteFrames { get; set; }
}
