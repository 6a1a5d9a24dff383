// The engine's stand-in (see stubs/README.md): what ToSignal returns; it completes when the
// object next raises the signal.
using System.Runtime.CompilerServices;

namespace Godot;

public partial class SignalAwaiter : INotifyCompletion
{
    private Action? _continuation;
    private Variant[] _result = [];

    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation += continuation;

    internal void Complete(Variant[] args)
    {
        if (IsCompleted) return;
        IsCompleted = true;
        _result = args;
        _continuation?.Invoke();
    }
}
