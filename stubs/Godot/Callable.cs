// The engine's stand-in (see stubs/README.md): a callable made from a managed delegate.
namespace Godot;

public partial struct Callable
{
    private readonly System.Action? _action;

    private Callable(System.Action @action) => _action = @action;

    public static Callable From(System.Action @action) => new(@action);

    /// <summary>Runs the delegate now.</summary>
    internal void Invoke() => _action?.Invoke();

    /// <summary>Runs the delegate at the end of the current frame, as the engine's idle time does.</summary>
    public void CallDeferred(params Variant[] @args)
    {
        System.Action? action = _action;
        if (action != null) SceneTree.Defer(action);
    }
}
