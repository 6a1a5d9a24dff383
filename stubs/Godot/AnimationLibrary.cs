namespace Godot;

public partial class AnimationLibrary : Resource
{
    public AnimationLibrary() { }
    public Error AddAnimation(StringName @name, Animation @animation) => default!;
    public bool HasAnimation(StringName @name) => default!;
}
