namespace Godot;

public partial class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess : long
    {
        Idle = 1,
        Manual = 2,
    }

    public delegate void AnimationFinishedEventHandler(StringName @animName);

    public bool Active { get; set; }
    public Error AddAnimationLibrary(StringName @name, AnimationLibrary @library) => default!;
    public void Advance(double @delta) { }
    public event AnimationMixer.AnimationFinishedEventHandler AnimationFinished;
    public AnimationMixer.AnimationCallbackModeProcess CallbackModeProcess { get; set; }
    public Animation GetAnimation(StringName @name) => default!;
    public AnimationLibrary GetAnimationLibrary(StringName @name) => default!;
    public string[] GetAnimationList() => default!;
    public bool HasAnimation(StringName @name) => default!;
    public bool HasAnimationLibrary(StringName @name) => default!;
    public NodePath RootNode { get; set; }
}
