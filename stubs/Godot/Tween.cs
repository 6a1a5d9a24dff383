// The engine's stand-in (see stubs/README.md): a tween made by a node: its tweeners run one after
// another over the frames while the node is in the tree; then "finished" is raised. Killed, or
// once its node is freed, it stops without finishing.
namespace Godot;

public partial class Tween : GodotObject
{
    public partial class SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    private static readonly List<Tween> Running = new();

    private readonly Node? _node;
    private readonly List<PropertyTweener> _steps = new();
    private int _current;

    public Tween() { }

    internal Tween(Node node)
    {
        _node = node;
        Running.Add(this);
    }

    public void Kill() => Running.Remove(this);

    public PropertyTweener TweenProperty(GodotObject @object, NodePath @property, Variant @finalVal, double @duration)
    {
        var step = new PropertyTweener(@object, @property, @finalVal, @duration);
        _steps.Add(step);
        return step;
    }

    /// <summary>Advances every running tween by one frame's time.</summary>
    internal static void StepAll(double delta)
    {
        foreach (Tween tween in Running.ToArray())
            if (Running.Contains(tween)) SceneTree.Guard(() => tween.Step(delta));
    }

    private void Step(double delta)
    {
        if (_node == null || !IsInstanceValid(_node) || _steps.Count == 0) { Kill(); return; }
        if (!_node.IsInsideTree()) return;
        while (_current < _steps.Count)
        {
            delta = _steps[_current].Step(delta);
            if (delta < 0) return;
            _current++;
        }
        Kill();
        RaiseSignal(SignalName.Finished);
    }
}
