namespace CalnoDex.Combat;

public sealed partial class CommandSequence<TAction> where TAction : struct
{
    /// <summary>The action at the playback cursor; the default before the first and after the last.</summary>
    public TAction Current => (uint)_index < (uint)_actions.Count ? _actions[_index] : default;

    /// <summary>One action of the plan, played or not.</summary>
    public TAction this[int index] => _actions[index];
}
