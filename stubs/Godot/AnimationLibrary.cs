// The engine's stand-in (see stubs/README.md): animations by name.
namespace Godot;

public partial class AnimationLibrary : Resource
{
    private readonly Dictionary<string, Animation> _animations = new();

    public AnimationLibrary() { }

    // A name already present gets the new animation.
    public Error AddAnimation(StringName @name, Animation @animation)
    {
        if (@animation is null) return Error.InvalidParameter;
        _animations[@name] = @animation;
        return Error.Ok;
    }

    public bool HasAnimation(StringName @name) => _animations.ContainsKey(@name);

    internal Animation? Find(string name) => _animations.GetValueOrDefault(name);

    internal IEnumerable<string> Names => _animations.Keys;
}
