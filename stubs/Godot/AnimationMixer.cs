// The engine's stand-in (see stubs/README.md): holds animation libraries ("" is the unnamed one,
// others prefix their animations with "library/"); advancing moves the playback and sets the
// animated values on the nodes under RootNode.
using System.Collections.Immutable;

namespace Godot;

public partial class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess : long
    {
        Idle = 1,
        Manual = 2,
    }

    public delegate void AnimationFinishedEventHandler(StringName @animName);

    // Replaced, never changed in place, so a copied node keeps its own list.
    private ImmutableDictionary<string, AnimationLibrary> _libraries = ImmutableDictionary<string, AnimationLibrary>.Empty;

    public bool Active { get; set; } = true;

    public Error AddAnimationLibrary(StringName @name, AnimationLibrary @library)
    {
        if (@library is null || _libraries.ContainsKey(@name)) return Error.InvalidParameter;
        _libraries = _libraries.Add(@name, @library);
        return Error.Ok;
    }

    public void Advance(double @delta) => Step(@delta);

    public event AnimationMixer.AnimationFinishedEventHandler AnimationFinished;

    public AnimationMixer.AnimationCallbackModeProcess CallbackModeProcess { get; set; } = AnimationCallbackModeProcess.Idle;

    public Animation GetAnimation(StringName @name)
    {
        string full = @name is null ? "" : (string)@name;
        int slash = full.IndexOf('/');
        string library = slash < 0 ? "" : full[..slash];
        return _libraries.GetValueOrDefault(library)?.Find(slash < 0 ? full : full[(slash + 1)..]);
    }

    public AnimationLibrary GetAnimationLibrary(StringName @name) => _libraries.GetValueOrDefault(@name);

    // Sorted by name.
    public string[] GetAnimationList() =>
        _libraries.SelectMany(library => library.Value.Names.Select(name => library.Key == "" ? name : library.Key + "/" + name))
            .Order(StringComparer.Ordinal).ToArray();

    public bool HasAnimation(StringName @name) => GetAnimation(@name) is not null;

    public bool HasAnimationLibrary(StringName @name) => _libraries.ContainsKey(@name);

    public NodePath RootNode { get; set; } = new("..");

    // Idle playback moves on with each frame.
    public override void _Process(double @delta)
    {
        if (Active && CallbackModeProcess == AnimationCallbackModeProcess.Idle) Step(@delta);
    }

    private protected virtual void Step(double delta) { }

    private protected void Apply(Animation animation, double time)
    {
        if (GetNodeOrNull(RootNode) is { } root) animation.Apply(root, time);
    }

    private protected void Finished(string name) => AnimationFinished?.Invoke(new StringName(name));
}
